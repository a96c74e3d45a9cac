using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace IsoTuyauterie.Tests;

/// <summary>
/// Un modèle de tuyauterie bâti sur la doublure comme on le dessine dans Revit : tubes
/// (Pipe.Create), raccords posés sur les connecteurs qu'ils joignent, vanne d'une famille
/// d'accessoires branchée par ConnectTo, assemblage. Cotes en mm, converties en pieds.
/// </summary>
internal static class Modele
{
    /// <summary>Les pièces d'<see cref="Assemblage(Document, out Pieces, string)"/> ; Tubes = T1…T5.</summary>
    public record Pieces(AssemblyInstance Assemblage, Pipe[] Tubes, FamilyInstance Coude, FamilyInstance Te,
                         FamilyInstance Reduction, FamilyInstance Vanne, Pipe Exterieur);

    /// <summary>Un point donné en mm.</summary>
    public static XYZ P(double x, double y, double z = 0) => new(x / 304.8, y / 304.8, z / 304.8);

    /// <summary>Le connecteur d'id donné d'un tube (0 au début, 1 à la fin) ou d'une pièce (1, 2, 3…).</summary>
    public static Connector Bout(Element e, int id) =>
        (e is MEPCurve c ? c.ConnectorManager : ((FamilyInstance)e).MEPModel.ConnectorManager).Lookup(id);

    /// <summary>Un tube de a à b, de diamètre nominal dn (mm), du segment « P235GH - 40 » (DN50 et DN100).</summary>
    public static Pipe Tube(Document doc, XYZ a, XYZ b, double dn)
    {
        ElementId Premier(Type t) => new FilteredElementCollector(doc).OfClass(t).FirstElement().Id;
        var tube = Pipe.Create(doc, Premier(typeof(PipingSystemType)), Premier(typeof(PipeType)), Premier(typeof(Level)), a, b);
        // The segment is created once per document, and later tubes reuse the first one found.
        // Sizes are nominal, inner and outer diameters in feet, so the DN50 wall is (60.3 − 52.48)
        // / 2 = 3.91 mm.
        var segment = new FilteredElementCollector(doc).OfClass(typeof(PipeSegment)).FirstElement()
            ?? PipeSegment.Create(doc, Material.Create(doc, "P235GH"), PipeScheduleType.Create(doc, "40").Id, new List<MEPSize>
            {
                new(50 / 304.8, 52.48 / 304.8, 60.3 / 304.8, true, true),
                new(100 / 304.8, 102.26 / 304.8, 114.3 / 304.8, true, true),
            });
        // The segment is assigned before the diameter is set to dn.
        tube.get_Parameter(BuiltInParameter.RBS_PIPE_SEGMENT_PARAM).Set(segment.Id);
        tube.Diameter = dn / 304.8;
        return tube;
    }

    public static AssemblyInstance Assemblage(Document doc, string nom = "A1") => Assemblage(doc, out _, nom);

    /// <summary>
    /// L'assemblage « nom », à plat (z = 0), en DN100 sauf T5 :
    /// T1 (0,0)→(1000,0), coude, T2 (1100,100)→(1100,900), té ; sur le fil du té, T3 (1100,1100)→(1100,1700),
    /// réduction, T5 DN50 (1100,1800)→(1100,2300) ; sur sa branche, T4 (1200,1000)→(1600,1000), vanne de
    /// 1600 à 1800. Hors de l'assemblage, le tube Exterieur (1800,1000)→(2500,1000) est branché sur la vanne.
    /// Avec raccorder à faux, la vanne est posée face à face entre T4 et Exterieur, sans ConnectTo.
    /// </summary>
    public static AssemblyInstance Assemblage(Document doc, out Pieces pieces, string nom = "A1", bool raccorder = true)
    {
        var t1 = Tube(doc, P(0, 0), P(1000, 0), 100);
        var t2 = Tube(doc, P(1100, 100), P(1100, 900), 100);
        var t3 = Tube(doc, P(1100, 1100), P(1100, 1700), 100);
        var t4 = Tube(doc, P(1200, 1000), P(1600, 1000), 100);
        var t5 = Tube(doc, P(1100, 1800), P(1100, 2300), 50);
        // Fittings are placed on the tube ends they join, so the tubes must exist first.
        var coude = doc.Create.NewElbowFitting(Bout(t1, 1), Bout(t2, 0));
        // Run connectors come first (T2 end, T3 start), then the branch (T4 start).
        var te = doc.Create.NewTeeFitting(Bout(t2, 1), Bout(t3, 0), Bout(t4, 0));
        var reduction = doc.Create.NewTransitionFitting(Bout(t3, 1), Bout(t5, 0));
        // Centred at x = 1700 with connectors at ±100 mm, the valve ends at 1600 and 1800. These
        // are exactly T4's end and Exterieur's start, so face-to-face contact holds even without
        // ConnectTo.
        var vanne = doc.Create.NewFamilyInstance(P(1700, 1000), Vanne(doc), StructuralType.NonStructural);
        var exterieur = Tube(doc, P(1800, 1000), P(2500, 1000), 100);
        if (raccorder)
        {
            Bout(vanne, 1).ConnectTo(Bout(t4, 1));
            Bout(vanne, 2).ConnectTo(Bout(exterieur, 0));
        }

        // Exterieur is left out, so the valve's second connector leads outside the assembly.
        var membres = new Element[] { t1, coude, t2, te, t3, reduction, t5, t4, vanne };
        var asm = AssemblyInstance.Create(doc, membres.Select(e => e.Id).ToList(), new ElementId(BuiltInCategory.OST_PipeCurves));
        asm.AssemblyTypeName = nom;
        pieces = new Pieces(asm, new[] { t1, t2, t3, t4, t5 }, coude, te, reduction, vanne, exterieur);
        return asm;
    }

    /// <summary>« Vanne à opercule : DN100 » : deux connecteurs Ø100 à ±100 mm sur X, type de pièce ValveNormal.</summary>
    private static FamilySymbol Vanne(Document doc)
    {
        // Reusing an existing symbol keeps a single valve family when several assemblies share one
        // document.
        if (new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.FamilyName == "Vanne à opercule") is { } existant) return existant;
        var vanne = FamilySymbol.Create(doc, "Vanne à opercule", "DN100", BuiltInCategory.OST_PipeAccessory);
        vanne.PartType = PartType.ValveNormal;
        // 50 mm is the radius, so the connectors read back as Ø100.
        vanne.AddPipeConnector(P(-100, 0), new XYZ(-1, 0, 0), 50 / 304.8);
        vanne.AddPipeConnector(P(100, 0), XYZ.BasisX, 50 / 304.8);
        vanne.Activate();
        return vanne;
    }
}
