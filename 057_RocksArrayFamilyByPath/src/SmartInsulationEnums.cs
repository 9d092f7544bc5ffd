namespace Rocks.ArrayFamilyByPath
{
    // Written from their callers: the type codec keeps modes 0..1; the band offset is the
    // location's value times half a width, and reversing a run negates it; the form's corner list
    // (Automatic, Sharp, Round) is cast straight to the corner.
    internal enum SmartInsulationMode
    {
        Thermal = 0,
        Waterproofing = 1
    }

    internal enum InsulationLocation
    {
        BelowLine = -1,
        Centered = 0,
        AboveLine = 1,
        // A band a full width off the line; the window offers none but Centered, AboveLine and
        // BelowLine, and a stored recipe may name it (the renderer's direct thermal path tests it).
        Stagger = 2
    }

    internal enum InsulationCorner
    {
        Automatic = 0,
        Square = 1,
        Round = 2
    }

    internal enum SmartInsulationRequestKind
    {
        DrawInRevit,
        ApplyDrawing,
        ApplyTypeToSelection,
        SelectTypeInView,
        SelectTypeInProject,
        JoinSelectedRuns,
        SaveTypes,
        ImportTypesFromProject
    }
}
