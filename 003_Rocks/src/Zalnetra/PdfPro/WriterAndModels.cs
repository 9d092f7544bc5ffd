/*
 * Declares a writer that saves a copy of an edit session, and the PDF mark kinds.
 */
namespace Zalnetra.PdfPro
{
    public interface IPdfWriter
    {
        void SaveCopy(PdfEditSession session, string destination);
    }

    public enum PdfMarkKind { Comment, Highlight, Ink, Stamp }
}
