/*
 * Enums for review item kind, review status and measurement unit.
 */
namespace Zalnetra.PdfPro.Review
{
    public enum ReviewKind { Length, Area, Count, Note }
    public enum ReviewStatus { Open, Reviewed, Resolved }
    public enum ReviewUnit { Millimeters, Centimeters, Meters, Inches, Feet }
}
