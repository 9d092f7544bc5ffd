/*
 * Builds a multi-page vector PDF from per-sheet XPS sources. Each sheet's XPS is first normalized
 * into a resolved copy, then its fonts are repaired and it is optionally turned to grayscale.
 * PdfSharp then converts it into a one-page PDF whose size is checked before the page is appended.
 * The combined document is saved under a temporary name in the work folder and reopened through
 * the supplied reader. Page count and every page size are checked again, and only then is the file
 * moved to the requested output path; any mismatch throws before the move.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Xps;

namespace Zalnetra.PdfPro
{
    static class PdfVectorWriter
    {
        internal static void Create(PdfVectorRequest request,string folder,IPdfReader reader)
        {
            request.Validate(folder); string temp=Path.Combine(folder,"verified-vector.pdf");
            using(PdfDocument output=new PdfDocument())
            {
                output.Info.Creator="BRIVOTO PDF Pro"; output.Info.Title="Revit Sheets"; int page=0;
                foreach(PdfVectorPage sourcePage in request.Pages)
                {
                    // Pages are numbered from 1 in four digits, so the first sheet writes
                    // page-0001.pdf and resolved-0001.xps; the same counter labels the notes line.
                    string pagePath=Path.Combine(folder,"page-"+(++page).ToString("0000")+".pdf");
                    string resolved=Path.Combine(folder,"resolved-"+page.ToString("0000")+".xps");
                    // Prepare writes the normalized XPS copy and returns how many glyph offsets it
                    // changed; a nonzero count is logged once the font repair on that copy has
                    // run.
                    int repaired=PdfXpsResourceResolver.Prepare(sourcePage.SourcePath,resolved);
                    // Font repair opens the resolved copy read-write and must finish, closing the
                    // package, before grayscale conversion reopens the same file.
                    using(Package redact=Package.Open(resolved,FileMode.Open,FileAccess.ReadWrite)) PdfXpsFontResolver.Repair(redact,folder);
                    if (repaired!=0) File.AppendAllText(Path.Combine(folder,"conversion-notes.txt"),"Sheet "+page+": normalized "+repaired+" redundant terminal glyph offsets."+Environment.NewLine);
                    if (request.Grayscale) ConvertSourceColors(resolved);
                    XpsConverter.Convert(resolved,pagePath,0,false);
                    // Import mode is what lets PdfSharp copy this page into the separate output
                    // document.
                    using(PdfDocument one=PdfReader.Open(pagePath,PdfDocumentOpenMode.Import))
                    {
                        if (one.PageCount!=1) throw new InvalidDataException("Each vector Sheet must produce exactly one PDF page.");
                        PdfPage converted=one.Pages[0]; VerifySize(converted.Width.Point,converted.Height.Point,sourcePage);
                        output.AddPage(converted);
                    }
                }
                output.Save(temp);
            }
            // A second pass reads the saved file with the independent reader, so page count and
            // sizes are confirmed on what was actually written, not only on PdfSharp's in-memory
            // pages.
            using(IPdfDocument written=reader.Open(temp, null)) {
                if (written.PageCount!=request.Pages.Count) throw new InvalidDataException("Vector PDF page count changed after writing.");
                for(int index=0;index<request.Pages.Count;index++){PdfPageInfo info=written.GetPageInfo(index);VerifySize(info.WidthPoints,info.HeightPoints,request.Pages[index]);}
            }
            // Reached only when every check passed; until then the result exists only under the
            // temporary name.
            File.Move(temp,request.OutputPath);
        }
        private static void VerifySize(double width,double height,PdfVectorPage expected)
        {
            // Each side may differ by at most 0.75 point: for an expected 612-point width, 612.6
            // passes and 612.8 throws.
            if (Math.Abs(width-expected.WidthPoints)>.75 || Math.Abs(height-expected.HeightPoints)>.75)
                throw new InvalidDataException("The vector page does not match the Revit Sheet size; no scaled or clipped output was committed.");
        }

        private static void ConvertSourceColors(string path)
        {
            using(Package package=Package.Open(path,FileMode.Open,FileAccess.ReadWrite)){
            // Parts are snapshotted with ToList because their contents are rewritten inside the
            // loop.
            foreach(PackagePart part in package.GetParts().ToList()){
                if(part.ContentType.IndexOf("fixedpage",StringComparison.OrdinalIgnoreCase)>=0||part.ContentType.IndexOf("resourcedictionary",StringComparison.OrdinalIgnoreCase)>=0){
                    XDocument xml;using(Stream stream=part.GetStream(FileMode.Open,FileAccess.Read))using(XmlReader reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))xml=XDocument.Load(reader);
                    // Only Color, Fill and Stroke attributes change; values starting with a brace
                    // are resource references rather than colors and stay untouched. Each color
                    // becomes an equal-channel gray from weights 0.2126, 0.7152 and 0.0722 with
                    // alpha kept: opaque red #FFFF0000 gives 0.2126*255=54.2, rounded to 54,
                    // written #FF363636.
                    foreach(XAttribute attribute in xml.Descendants().Attributes().Where(a=>a.Name.LocalName=="Color"||a.Name.LocalName=="Fill"||a.Name.LocalName=="Stroke"))
                        if(!string.IsNullOrWhiteSpace(attribute.Value)&&!attribute.Value.StartsWith("{",StringComparison.Ordinal)){Color color=(Color)ColorConverter.ConvertFromString(attribute.Value);byte value=(byte)Math.Round(0.2126*color.R+0.7152*color.G+0.0722*color.B);attribute.Value="#"+color.A.ToString("X2")+value.ToString("X2")+value.ToString("X2")+value.ToString("X2");}
                    using(Stream stream=part.GetStream(FileMode.Create,FileAccess.Write))xml.Save(stream);
                } else if(part.ContentType.StartsWith("image/",StringComparison.OrdinalIgnoreCase)){
                    byte[] pixels;
                    // Only the first frame is used, converted to Bgra32 so each pixel is four
                    // bytes ordered blue, green, red, alpha; checked arithmetic throws rather than
                    // wrapping on huge images.
                    using(Stream stream=part.GetStream(FileMode.Open,FileAccess.Read)){BitmapDecoder decoder=BitmapDecoder.Create(stream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);BitmapSource source=decoder.Frames[0];FormatConvertedBitmap converted=new FormatConvertedBitmap(source,PixelFormats.Bgra32,null,0);int stride=checked(converted.PixelWidth*4);pixels=new byte[checked(stride*converted.PixelHeight)];converted.CopyPixels(pixels,stride,0);
                        // Same weights as the markup colors, with red at i+2 and blue at i; the
                        // alpha byte at i+3 is left alone.
                        for(int i=0;i<pixels.Length;i+=4){byte value=(byte)Math.Round(0.2126*pixels[i+2]+0.7152*pixels[i+1]+0.0722*pixels[i]);pixels[i]=pixels[i+1]=pixels[i+2]=value;}
                        BitmapSource gray=BitmapSource.Create(converted.PixelWidth,converted.PixelHeight,converted.DpiX,converted.DpiY,PixelFormats.Bgra32,null,pixels,stride);
                        BitmapEncoder encoder;
                        // The gray image is re-encoded in the part's own content type so the
                        // package's declared type stays true; any other image type aborts the
                        // conversion.
                        switch(part.ContentType.ToLowerInvariant()){case "image/jpeg":encoder=new JpegBitmapEncoder{QualityLevel=100};break;case "image/png":encoder=new PngBitmapEncoder();break;case "image/tiff":encoder=new TiffBitmapEncoder();break;case "image/vnd.ms-photo":encoder=new WmpBitmapEncoder();break;default:throw new NotSupportedException("Unsupported embedded image color conversion: "+part.ContentType);}
                        encoder.Frames.Add(BitmapFrame.Create(gray));using(MemoryStream outputImage=new MemoryStream()){encoder.Save(outputImage);pixels=outputImage.ToArray();}
                    }
                    // Writing happens after the read stream is closed and replaces the part with
                    // the re-encoded bytes.
                    using(Stream stream=part.GetStream(FileMode.Create,FileAccess.Write))stream.Write(pixels,0,pixels.Length);
                }
            }}
        }
    }
}
