using Autodesk.Revit.DB;

namespace IsoTuyauterie.Revit;

/// <summary>Passage entre les ElementId de Revit et les identifiants entiers du cœur.</summary>
internal static class Compat
{
    public static long Id(ElementId id) => id.Value;

    public static ElementId IdDe(long id) => new(id);

    public static BuiltInCategory Bic(Category c) => c.BuiltInCategory;
}
