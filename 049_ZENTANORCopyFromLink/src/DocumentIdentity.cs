using Autodesk.Revit.DB;

namespace ZENTANOR.CopyFromLink;

/// <summary>
/// Null-safe equality of two open documents.
/// </summary>
static class DocumentIdentity {
	/// <summary>
	/// Two nulls count as different, so a missing document never matches.
	/// </summary>
	public static bool Same(Document first, Document second) => first != null && second != null && first.Equals(second);
}
