/*
 * Lists three engineering file kinds, Pdf, Ifc and Rvt; Pdf is the default value.
 */
namespace Zalnetra.PdfPro.Engineering
{
    public enum EngineeringFileKind { Pdf, Ifc, Rvt }
}
