// Stand-in for the Revit API (RevitAPI.dll): enumerations of Autodesk.Revit.DB used by the add-in.
// Only the members the code uses; numbers are Revit's where the code converts them.
namespace Autodesk.Revit.DB;

public enum BuiltInCategory : long
{
    INVALID = -1,
    OST_Lines = -2000051,
    OST_IOSModelGroups = -2000095,
    OST_IOSDetailGroups = -2000096,
    OST_GenericAnnotation = -2000150,
    OST_GenericModel = -2000151,
    OST_Dimensions = -2000260,
    OST_Assemblies = -2000267,
    OST_Views = -2000279,
    OST_TitleBlocks = -2000280,
    OST_TextNotes = -2000300,
    OST_Viewports = -2000510,
    OST_ScheduleGraphics = -2000570,
    OST_Schedules = -2000573,
    OST_DetailComponents = -2002000,
    OST_Sheets = -2003100,
    OST_PipeCurves = -2008044,
    OST_PipeFitting = -2008049,
    OST_PipeAccessory = -2008055,
    OST_FabricationPipework = -2008208,
}

// CURVE_ELEM_LENGTH and ALL_MODEL_INSTANCE_COMMENTS carry Revit's numbers; the text ones are only distinct.
public enum BuiltInParameter : long
{
    CURVE_ELEM_LENGTH = -1004005,
    ALL_MODEL_INSTANCE_COMMENTS = -1010106,
    LINE_COLOR = -1005100,
    TEXT_SIZE = -1005101,
    TEXT_FONT = -1005102,
    TEXT_STYLE_BOLD = -1005103,
    TEXT_WIDTH_SCALE = -1005104,
    TEXT_BOX_VISIBILITY = -1005105,
    TEXT_BACKGROUND = -1005106,
    RBS_PIPE_DIAMETER_PARAM = -1140201, // piping: only distinct
    RBS_PIPE_OUTER_DIAMETER = -1140202,
    RBS_PIPE_INNER_DIAM_PARAM = -1140203,
    RBS_PIPE_SEGMENT_PARAM = -1140204,
    RBS_CALCULATED_SIZE = -1140205,
    RBS_SYSTEM_NAME_PARAM = -1140206,
}

public enum ViewFamily { ThreeDimensional, Drafting, FloorPlan }
public enum GraphicsStyleType { Projection = 1 }
public enum DimensionStyleType { Linear = 0, Angular = 1 }
public enum LinePatternSegmentType { Dash = 0, Space = 1 }
public enum HorizontalTextAlignment { Left, Center }
public enum VerticalTextAlignment { Middle, Bottom }
public enum ScheduleFieldType { Instance = 0, Count = 2 }
public enum ScheduleFieldDisplayType { Totals = 1 }
public enum ScheduleFilterType { HasValue }
public enum ScheduleSortOrder { Ascending = 0 }
public enum ExportPaperFormat { Default, ISO_A3_420x297mm }
public enum ZoomType { FitToPage = 0, Zoom = 1 }
public enum PageOrientationType { Landscape = 1 }
public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }
public enum ChangePriority { Views }
public enum UnitSystem { Metric = 1 }
