using Autodesk.Revit.DB;

namespace IsoTuyauterie.Revit;

/// <summary>
/// Les familles propres à l'iso, ajoutées à l'assemblage quand la vue 3D est une vue
/// d'assemblage : « ISO - Axe » (un segment d'axe) et « ISO - ID » (un point repéré, la soudure).
/// </summary>
internal static class FamillesIso
{
    public const string Axe = "ISO - Axe";
    public const string Id = "ISO - ID";

    /// <summary>Vrai pour une instance d'une famille de l'iso : pas une pièce de l'isométrie.</summary>
    public static bool EstAjoutIso(Element e) =>
        e is FamilyInstance fi && fi.Symbol != null && (fi.Symbol.FamilyName == Axe || fi.Symbol.FamilyName == Id);

    /// <summary>Charge « ISO - Axe » et « ISO - ID » s'il le faut ; une ligne par famille créée dans gerees.</summary>
    public static void Assurer(Document doc, List<string> gerees) =>
        throw new NotImplementedException("Iso3D and FamillesIso: the 3D isometric view, its update, and the iso axes kept in their own views");
}
