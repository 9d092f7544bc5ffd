/*
 * Read-only record tying a glyph name to an element id, an object label and an exported GUID; the
 * constructor takes the label after the id.
 */
namespace Zalnetra.PdfPro
{
    internal sealed class RevitDwfxGlyphOwner
    {
        internal readonly string GlyphName,ObjectLabel,ExportedGuid;
        internal readonly int ElementId;
        internal RevitDwfxGlyphOwner(string name,int elementId,string label,string exportedGuid)
        {GlyphName=name;ElementId=elementId;ObjectLabel=label;ExportedGuid=exportedGuid;}
    }
}
