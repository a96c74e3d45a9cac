using Autodesk.Revit.DB;
using IsoTuyauterie.Coeur;

namespace IsoTuyauterie.Revit;

/// <summary>La vue 3D « ISO 3D - &lt;assemblage&gt; » : iso à l'échelle, axes, cotes rouges, textes, nomenclatures.</summary>
internal static class Iso3D
{
    private const string Issue = "Iso3D and FamillesIso: the 3D isometric view, its update, and the iso axes kept in their own views";

    /// <summary>Quadrant de la dernière vue générée.</summary>
    public static int DernierQuadrant;

    /// <summary>Le nom s'il est libre, sinon « nom (2) », « nom (3) »…</summary>
    public static string NomVueLibre(Document doc, string nom)
    {
        var pris = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name));
        if (!pris.Contains(nom)) return nom;
        for (int i = 2; ; i++)
            if (!pris.Contains($"{nom} ({i})")) return $"{nom} ({i})";
    }

    public static View3D Generer(Document doc, AssemblyInstance asm, Reglages reglages, View3D existante,
                                 List<string> alertes, int orientation, string nom) => throw new NotImplementedException(Issue);

    public static bool AChange(Document doc, View3D vue, out AssemblyInstance asm) => throw new NotImplementedException(Issue);

    public static List<ElementId> AnnotationsIso(Document doc, View vue) => throw new NotImplementedException(Issue);

    public static void MasquerAxesDans(View vue) => throw new NotImplementedException(Issue);

    public static void MasquerAxesAilleurs(Document doc) => throw new NotImplementedException(Issue);

    public static void CloisonnerAxes(Document doc) => throw new NotImplementedException(Issue);
}
