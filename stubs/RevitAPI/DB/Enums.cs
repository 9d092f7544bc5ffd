// Stand-in for Revit's enumerations: the members the built code names. Numbers the code casts to
// (e.g. (BuiltInParameter)(-1005252)) need no member; a model file names parameters by number or name.
namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum ElementTypeGroup { ViewportType, TextNoteType, DimensionType, FloorType, WallType, ViewTypeSheet }

    public enum BuiltInParameter
    {
        INVALID = -1,
        TEXT_FONT = -1005153,
        TEXT_SIZE = -1005152,
        TEXT_WIDTH_SCALE = -1005154,
        VOLUME_OF_INTEREST_NAME = -1012205,
        VIEW_PHASE = -1012101,
        VIEW_PHASE_FILTER = -1012102,
        VIS_GRAPHICS_CATEGORIES = -1006963,
        VIS_GRAPHICS_FILTERS = -1006967,
        PROPERTY_SET_NAME = -1140001,
        REFERENCE_VIEWER_REFERENCE_TEXT = -1150504,
        ALL_MODEL_MARK = -1001203,
        SYMBOL_NAME_PARAM = -1002001,
        SYMBOL_FAMILY_NAME_PARAM = -1002002,
        ELEM_TYPE_PARAM = -1002050,
        ELEM_FAMILY_PARAM = -1002051,
        ELEM_FAMILY_AND_TYPE_PARAM = -1002052,
        ELEM_PARTITION_PARAM = -1002067,
        SYMBOL_ID_PARAM = -1002100,
        FAMILY_LEVEL_PARAM = -1001352,
        FAMILY_SHARED = -1002127,
        MATERIAL_ID_PARAM = -1001301,
        PHASE_CREATED = -1012101,
        PHASE_DEMOLISHED = -1012102,
        HOST_AREA_COMPUTED = -1012805,
        HOST_VOLUME_COMPUTED = -1012806,
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Viewports = -2000510,
        OST_Views = -2000279,
        OST_Sheets = -2003100,
        OST_ProjectInformation = -2003101,
        OST_ProjectBasePoint = -2001271,
        OST_SharedBasePoint = -2001272,
        OST_SketchLines = -2000045,
        OST_Materials = -2000700,
        OST_GenericModel = -2000151,
        OST_Walls = -2000011,
        OST_Doors = -2000023,
        OST_Windows = -2000014,
        OST_Floors = -2000032,
        OST_Rooms = -2000160,
        OST_Furniture = -2000080,
        OST_Levels = -2000240,
        OST_Grids = -2000220,
        OST_Dimensions = -2000260,
        OST_TextNotes = -2000300,
        OST_IOSModelGroups = -2000095,
        OST_IOSDetailGroups = -2000096,
        OST_Lines = -2000051,
        OST_CLines = -2000083,
        OST_VolumeOfInterest = -2006000,
        OST_DuctSystem = -2008015,
        OST_PipingSystem = -2008043,
        OST_DetailComponents = -2002000,
        OST_TitleBlocks = -2000280,
        OST_DoorTags = -2000460,
        OST_RoomTags = -2000480,
        OST_Viewers = -2000291,
        OST_FloorTags = -2005026,
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal }
}
