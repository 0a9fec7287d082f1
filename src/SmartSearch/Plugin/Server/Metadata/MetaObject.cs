/*
 * Declares the plate, boolean and object kind enumerations for metadata, each keeping zero as its
 * unset None value.
 */
namespace SmartSearch.Plugin.Server.Metadata
{
    public enum PlateType
    {
        PlateType_None = 0,
        PlateType_White = 1,
        PlateType_Black = 2,
        PlateType_Visitor = 3
    }

    /// <summary>
    /// Three states, so that an unset zero stays distinct from false, which is therefore 2 rather
    /// than 0.
    /// </summary>
    public enum BoolType
    {
        BoolType_None = 0,
        BoolType_True = 1,
        BoolType_False = 2
    }

    public enum ObjType
    {
        ObjType_None = 0,
        ObjType_Vehicle = 1,
        ObjType_Human = 2
    }
}
