/*
 * Finds embedded TrueType fonts in an XPS package whose character map is empty and replaces each
 * with a matching installed font file, or stops the conversion. Repair registers the package under
 * a fresh URI in the WPF PackageStore so font parts can be loaded as GlyphTypefaces through pack
 * URIs, and the finally block unregisters it. Glyphs elements on all fixed pages are grouped by
 * resolved font URI, then each .ttf part is checked. A replacement must match family, face,
 * version, weight, stretch, style and metrics, cover every used character, and be a single
 * embeddable .ttf file; its use is logged to the work folder's notes file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;

namespace Zalnetra.PdfPro
{
    static class PdfXpsFontResolver
    {
        internal static void Repair(Package package,string folder)
        {
            Uri uri=new Uri("http://brivoto.invalid/vector/"+Guid.NewGuid().ToString("N")+".xps");
            PackageStore.AddPackage(uri,package);
            try { RepairRegisteredPackage(package,uri,folder); } finally { PackageStore.RemovePackage(uri); }
        }
        private static void RepairRegisteredPackage(Package package,Uri packageUri,string folder)
        {
            // Keys are resolved part URIs compared ordinally, so the same font reached through
            // different relative paths collects into one list.
            Dictionary<string,List<XElement>> runs=new Dictionary<string,List<XElement>>(StringComparer.Ordinal);
            foreach(PackagePart part in package.GetParts().Where(p=>p.ContentType.IndexOf("fixedpage",StringComparison.OrdinalIgnoreCase)>=0)){
                XDocument page=PdfXpsResourceResolver.Read(part);
                foreach(XElement glyph in page.Descendants(page.Root.Name.Namespace+"Glyphs")){
                    string raw=(string)glyph.Attribute("FontUri");if(string.IsNullOrEmpty(raw))continue;
                    string uri=PdfXpsResourceResolver.Resolve(part.Uri,raw).ToString();List<XElement> members;if(!runs.TryGetValue(uri,out members))runs.Add(uri,members=new List<XElement>());members.Add(glyph);
                }
            }
            foreach(KeyValuePair<string,List<XElement>> entry in runs){
                if(!entry.Key.EndsWith(".ttf",StringComparison.OrdinalIgnoreCase))continue;
                PackagePart fontPart=package.GetPart(new Uri(entry.Key,UriKind.Relative));
                // A one-space Glyphs run is built only so WPF loads the font part through its pack
                // URI and exposes its GlyphTypeface.
                GlyphTypeface gtf=new Glyphs{FontUri=PackUriHelper.Create(packageUri,fontPart.Uri),UnicodeString=" ",FontRenderingEmSize=12}.ToGlyphRun().GlyphTypeface;
                // Fonts whose character map has any entry are taken as intact and left alone.
                if(gtf.CharacterToGlyphMap.Count!=0)continue;
                string missingFaceName=EnglishName(gtf.FamilyNames)+" "+EnglishName(gtf.FaceNames);
                // A replacement is attempted only when every run using this font draws from
                // UnicodeString alone, with no Indices and no surrogate halves, so the collected
                // characters fully describe the glyphs needed.
                bool exactProgramOnly=entry.Value.All(g=>g.Attribute("Indices")==null && !string.IsNullOrEmpty((string)g.Attribute("UnicodeString")) && !((string)g.Attribute("UnicodeString")).Any(char.IsSurrogate));
                // Each UTF-16 char is taken as its code; surrogates are excluded above, so every
                // code is a whole character whenever a match is searched.
                HashSet<int> chars=new HashSet<int>(entry.Value.SelectMany(g=>((string)g.Attribute("UnicodeString")??"").Select(c=>(int)c)));
                GlyphTypeface outline=exactProgramOnly?FindExactInstalledFace(gtf,chars):null;
                if(outline==null)throw new InvalidDataException("The source contains an incomplete embedded font: "+missingFaceName+". A matching installed font is required to preserve its text. No PDF was committed.");
                // The installed file's bytes overwrite the embedded part whole.
                using(Stream input=File.OpenRead(outline.FontUri.LocalPath))using(Stream fontOutput=fontPart.GetStream(FileMode.Create,FileAccess.Write))input.CopyTo(fontOutput);
                Note(folder,"Restored missing character map from matching installed font: "+missingFaceName+"; version "+gtf.Version.ToString(CultureInfo.InvariantCulture));
            }
        }

        private static GlyphTypeface FindExactInstalledFace(GlyphTypeface source,HashSet<int> codes)
        {
            string family=EnglishName(source.FamilyNames), windowsFamily=EnglishName(source.Win32FamilyNames);
            foreach(FontFamily candidateFamily in Fonts.SystemFontFamilies)
            {
                ICollection<string> installed=candidateFamily.FamilyNames.Values;
                // A family is considered when any of its names equals the source's English family
                // or Win32 family name, ignoring case.
                if(!installed.Any(n=>string.Equals(n,family,StringComparison.OrdinalIgnoreCase)||string.Equals(n,windowsFamily,StringComparison.OrdinalIgnoreCase)))continue;
                foreach(Typeface typeface in candidateFamily.GetTypefaces())
                {
                    // A load or read failure on one typeface is swallowed so the search moves on
                    // to the next candidate.
                    try {
                        GlyphTypeface candidate;
                        // A candidate must also map every used code to a nonzero glyph index;
                        // glyph 0 counts as missing.
                        if(!typeface.TryGetGlyphTypeface(out candidate)||!IsSingleTrueTypeFile(candidate.FontUri)||!SameFace(source,candidate)||!MayEmbed(candidate)
                            || codes.Any(code=>!candidate.CharacterToGlyphMap.ContainsKey(code)||candidate.CharacterToGlyphMap[code]==0))continue;
                        // Only use a whole file that can be embedded in a PDF.
                        return candidate;
                    } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (FormatException) { } catch (ArgumentException) { } catch (NotSupportedException) { }
                }
            }
            return null;
        }

        internal static bool IsSingleTrueTypeFile(Uri uri)
        {
            // Accepts only an absolute file URI with no fragment or query whose path ends in .ttf,
            // ignoring case.
            return uri!=null && uri.IsAbsoluteUri && uri.IsFile && string.IsNullOrEmpty(uri.Fragment) && string.IsNullOrEmpty(uri.Query)
                && string.Equals(Path.GetExtension(uri.LocalPath),".ttf",StringComparison.OrdinalIgnoreCase);
        }
        internal static bool SameFace(GlyphTypeface source,GlyphTypeface candidate)
        {
            // Heights and baselines are compared within 1e-6; every other property must be exactly
            // equal.
            return EnglishName(source.FamilyNames)==EnglishName(candidate.FamilyNames)
                && EnglishName(source.FaceNames)==EnglishName(candidate.FaceNames)
                && source.Version==candidate.Version && source.Weight==candidate.Weight
                && source.Stretch==candidate.Stretch && source.Style==candidate.Style
                && Math.Abs(source.Height-candidate.Height)<1e-6 && Math.Abs(source.Baseline-candidate.Baseline)<1e-6;
        }
        internal static bool MayEmbed(GlyphTypeface face)
        {
            const FontEmbeddingRight RestrictedLicense=(FontEmbeddingRight)0x0002, BitmapOnly=(FontEmbeddingRight)0x0200;
            // A face is rejected if its embedding rights carry either the RestrictedLicense or the
            // BitmapOnly flag.
            return (face.EmbeddingRights & (RestrictedLicense | BitmapOnly))==0;
        }

        private static string EnglishName(IDictionary<CultureInfo,string> names)
        {
            // Prefers the en-US entry; otherwise takes the value whose culture name sorts first
            // ordinally, so {de-DE: A, fr-FR: B} yields A, and an empty dictionary yields an empty
            // string.
            string english;if(names.TryGetValue(CultureInfo.GetCultureInfo("en-US"),out english))return english;
            return names.OrderBy(pair=>pair.Key.Name,StringComparer.Ordinal).Select(pair=>pair.Value).FirstOrDefault()??"";
        }
        private static void Note(string folder,string message){File.AppendAllText(Path.Combine(folder,"conversion-notes.txt"),message+Environment.NewLine);}
    }
}
