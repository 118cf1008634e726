// Parte del sustituto de la API de Revit: ElementId y las enumeraciones que usan los archivos.
namespace Autodesk.Revit.DB;

/// <summary>Identificador de un elemento: igualdad por valor; -1 es el id inválido.</summary>
public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
{
    public static readonly ElementId InvalidElementId = new ElementId(-1L);

    public ElementId(long id) { Value = id; }
    public ElementId(BuiltInCategory bic) : this((long)bic) { }
    public ElementId(BuiltInParameter bip) : this((long)bip) { }

    public long Value { get; }

    public bool Equals(ElementId otro) => otro is not null && otro.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(ElementId otro) => Value.CompareTo(otro?.Value ?? long.MinValue);
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
}

public enum StorageType { None, Integer, Double, String, ElementId }
public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }
public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report, DraftingView, Legend, SystemBrowser, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, Internal }
public enum ViewFamily { Invalid, Schedule, StructuralPlan, Drafting, AreaPlan, FloorPlan, CeilingPlan, Elevation, Section, Detail, ThreeDimensional, Walkthrough, ImageView, CostReport, LoadsReport, PressureLossReport, Legend, PanelSchedule, GraphicalColumnSchedule, StructuralPlan2, Sheet, SystemsAnalysisReport }
public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }
public enum WallLocationLine { WallCenterline, CoreCenterline, FinishFaceExterior, FinishFaceInterior, CoreExterior, CoreInterior }
public enum ShellLayerType { Exterior, Interior }
public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }
public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
public enum WorksetKind { OtherWorkset, UserWorkset, FamilyWorkset, StandardWorkset, ViewWorkset }
public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }
public enum FailureProcessingResult { Continue, ProceedWithCommit, WaitForUserInput, ProceedWithRollBack }
public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }
public enum ImportPlacement { Origin, Centered, Shared, Site }
public enum ImportColorMode { Inverted, Preserved, BlackAndWhite }
public enum ImportUnit { Default, Meter, Decimeter, Centimeter, Millimeter, Foot, Inch }

/// <summary>Categorías de Revit con sus valores de verdad (los nombres en español están en el documento).</summary>
public enum BuiltInCategory : long
{
    /// <summary>
    /// Only a few of Revit's built-in categories are declared here, unlike the real enumeration,
    /// which has many more; code that names any other category will not compile against this stub.
    /// </summary>
    INVALID = -1,
    OST_Lines = -2000051, OST_Roads = -2001220, OST_Topography = -2001340, OST_Toposolid = -2001352, OST_Planting = -2001360, OST_Mass = -2003400,
    OST_Walls = -2000011, OST_Windows = -2000014, OST_Doors = -2000023, OST_Floors = -2000032,
    OST_Roofs = -2000035, OST_Ceilings = -2000038, OST_RoomSeparationLines = -2000066,
    OST_CLines = -2000083, OST_Columns = -2000100, OST_GenericModel = -2000151, OST_Rooms = -2000160,
    OST_Grids = -2000220, OST_Levels = -2000240, OST_Views = -2000279, OST_TitleBlocks = -2000280,
    OST_TextNotes = -2000300, OST_RoomTags = -2000480, OST_ImportObjectStyles = -2000600,
    OST_Materials = -2000700, OST_StructuralFraming = -2001320, OST_StructuralColumns = -2001330,
    OST_Sheets = -2003100, OST_ProjectInformation = -2003101,
}

/// <summary>Parámetros de fábrica que leen o escriben los archivos.</summary>
public enum BuiltInParameter : long
{
    /// <summary>
    /// Only a few of Revit's built-in parameters are declared here, unlike the real enumeration,
    /// which has many more; any other parameter name will not compile against this stub.
    /// </summary>
    INVALID = -1,
    STRUCTURAL_MATERIAL_PARAM = -1001712,
    ALL_MODEL_INSTANCE_COMMENTS = -1010106, ALL_MODEL_MARK = -1001203, ALL_MODEL_TYPE_COMMENTS = -1010103,
    SYMBOL_FAMILY_NAME_PARAM = -1002002, SYMBOL_NAME_PARAM = -1002001,
    CURVE_ELEM_LENGTH = -1004005, HOST_AREA_COMPUTED = -1012805, HOST_VOLUME_COMPUTED = -1012806,
    LEVEL_ELEV = -1007101, DATUM_TEXT = -1002500, LEVEL_PARAM = -1007000, FAMILY_LEVEL_PARAM = -1001352,
    SCHEDULE_LEVEL_PARAM = -1001351, ROOM_LEVEL_ID = -1006922, INSTANCE_REFERENCE_LEVEL_PARAM = -1001355,
    WALL_BASE_CONSTRAINT = -1001107, WALL_BASE_OFFSET = -1001108, WALL_HEIGHT_TYPE = -1001103,
    WALL_TOP_OFFSET = -1001109, WALL_USER_HEIGHT_PARAM = -1001300, WALL_KEY_REF_PARAM = -1001302,
    WALL_STRUCTURAL_SIGNIFICANT = -1001329, WALL_ATTR_WIDTH_PARAM = -1001000,
    FLOOR_HEIGHTABOVELEVEL_PARAM = -1001505, FLOOR_ATTR_THICKNESS_PARAM = -1001506,
    FLOOR_ATTR_DEFAULT_THICKNESS_PARAM = -1001507,
    GENERIC_WIDTH = -1001100, GENERIC_DEPTH = -1001101, GENERIC_HEIGHT = -1001102,
    FAMILY_WIDTH_PARAM = -1001401, FAMILY_HEIGHT_PARAM = -1001402,
    DOOR_WIDTH = -1001411, DOOR_HEIGHT = -1001412, WINDOW_WIDTH = -1001421, WINDOW_HEIGHT = -1001422,
    INSTANCE_SILL_HEIGHT_PARAM = -1001364, FAMILY_BASE_LEVEL_OFFSET_PARAM = -1001354,
    VIEW_NAME = -1005100, VIEW_SCALE = -1005110, VIEW_TEMPLATE = -1005120, PLAN_VIEW_LEVEL = -1005130,
    SHEET_NUMBER = -1005200, SHEET_NAME = -1005201,
    ROOM_NAME = -1006901, ROOM_NUMBER = -1006902, ROOM_AREA = -1006903, ROOM_PERIMETER = -1006904,
    ROOM_UPPER_LEVEL = -1006905, ROOM_UPPER_OFFSET = -1006906,
    PROJECT_NAME = -1006301, PROJECT_NUMBER = -1006302, CLIENT_NAME = -1006303, PROJECT_ADDRESS = -1006304,
    PROJECT_STATUS = -1006305, PROJECT_ISSUE_DATE = -1006306, PROJECT_AUTHOR = -1006307,
    PROJECT_ORGANIZATION_NAME = -1006308, PROJECT_BUILDING_NAME = -1006309,
    TEXT_TEXT = -1006400, ELEM_TYPE_PARAM = -1002050,
}
