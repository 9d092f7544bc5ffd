/*
 * Declares the dispatcher contract and the option enums used by the export code. None of the enum
 * members has an explicit value, so each member's number is its declared position, starting at
 * zero.
 */
using System;

namespace Rocks.ArrayFamilyByPath {
internal interface ISmartExporterRevitDispatcher {
    void Post(Action action, Action<Exception> onError);
}

internal enum ExportIssueSeverity {
    Information,
    Warning,
    Error
}

internal enum NamingTokenKind {
    ProjectNumber,
    ProjectName,
    SheetNumber,
    SheetName,
    CurrentRevision,
    SheetParameter,
    ProjectParameter,
    TitleBlockParameter,
    Unknown
}

internal enum NamingTokenSource {
    CommonFields,
    SheetParameters,
    ProjectInformationParameters,
    TitleBlockParameters,
    FixedText
}

internal enum PdfExportBackend {
    Unavailable,
    NativeRevit,
    BrivotoRaster,
    WindowsPrint,
    BrivotoVector
}

internal enum BrivotoPdfQualityBackend {
    NativeRevit,
    LegacyRevitPrint,
    BluebeamReference
}

internal enum SmartExportProgressOutcome {
    Succeeded,
    Skipped,
    Failed
}

/// <summary>
/// SkipExisting is zero, so a field of this type that is never assigned holds SkipExisting.
/// Reordering the members would change that default and the number of every member that moves.
/// </summary>
internal enum SmartExporterOverwritePolicy {
    SkipExisting,
    CreateNumberedCopy,
    ReplaceExisting
}

internal enum SmartExporterPdfOutputMode {
    SeparateFiles,
    CombinedFile
}
}
