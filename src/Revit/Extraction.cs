using Autodesk.Revit.DB;
using IsoTuyauterie.Coeur;

namespace IsoTuyauterie.Revit;

/// <summary>Lit un assemblage Revit en Reseau : pièces, connecteurs et branchements, en millimètres.</summary>
internal static class Extraction
{
    public static Reseau Lire(Document doc, AssemblyInstance asm, List<string> alertes) =>
        throw new NotImplementedException("Extraction: read a Revit assembly into a Reseau; the schematic iso (Iso schématique) working to its result");
}
