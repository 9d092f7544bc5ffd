// Stand-in for Revit's enumerations: the members the built code names. Numbers the code casts to
// (e.g. (BuiltInParameter)(-1005252)) need no member; a model file names parameters by number or name.
namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum ElementTypeGroup { ViewportType, TextNoteType, DimensionType, FloorType, WallType, ViewTypeSheet, LinearDimensionType }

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
        ROOM_PHASE = -1012210,
        BASEPOINT_EASTWEST_PARAM = -1001577,
        BASEPOINT_NORTHSOUTH_PARAM = -1001576,
        BASEPOINT_ELEVATION_PARAM = -1001578,
        WALL_STRUCTURAL_SIGNIFICANT = -1001560,
        FLOOR_PARAM_IS_STRUCTURAL = -1001552,
        HASH_ID_KEY = -1153551,
        SYMBOL_NAME_PARAM = -1002002,
        ALL_MODEL_TYPE_NAME = -1002051,
        ROOM_NAME = -1006921,
        ROOM_NUMBER = -1006922,
        ROOM_AREA = -1006902,
        ROOM_PHASE_ID = -1012107,
        VIEW_DESIGN_OPTION = -1012131,
        OPTION_SET_ID = -1012033,
        VIEWER_BOUND_FAR_CLIPPING = -1005113,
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
        OST_Columns = -2000100,
        OST_StructuralColumns = -2001330,
        OST_CurtainWallPanels = -2000170,
        OST_CurtainWallMullions = -2000171,
        OST_RoomSeparationLines = -2000066,
        OST_WallTags = -2005020,
        OST_WindowTags = -2000450,
        OST_CeilingTags = -2005003,
        OST_LightingFixtureTags = -2005009,
        OST_Ceilings = -2000038,
        OST_LightingFixtures = -2001120,
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal }
}
