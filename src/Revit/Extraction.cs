using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using IsoTuyauterie.Coeur;

namespace IsoTuyauterie.Revit;

/// <summary>Lit un assemblage Revit en Reseau : pièces, connecteurs et branchements, en millimètres.</summary>
internal static class Extraction
{
    /// <summary>Pieds (unité interne de Revit) → millimètres.</summary>
    private const double Mm = 304.8;

    /// <summary>
    /// Une pièce par membre de l'assemblage, les ajouts de l'iso exceptés. Un membre sans
    /// connecteur de tuyauterie est gardé (l'analyse le signale) ; un membre illisible est
    /// signalé dans les alertes.
    /// </summary>
    public static Reseau Lire(Document doc, AssemblyInstance asm, List<string> alertes)
    {
        var reseau = new Reseau { Nom = asm.AssemblyTypeName ?? "", Projet = doc.Title ?? "" };
        foreach (var id in asm.GetMemberIds())
        {
            var e = doc.GetElement(id);
            if (e == null || FamillesIso.EstAjoutIso(e)) continue;
            try { reseau.Composants.Add(Piece(doc, e)); }
            catch (Exception ex) { alertes.Add($"« {e.Name} » ({Compat.Id(id)}) non lu : {ex.Message}"); }
        }
        return reseau;
    }

    private static Composant Piece(Document doc, Element e)
    {
        var fi = e as FamilyInstance;
        ElementType type = e is Pipe p ? p.PipeType : e is FlexPipe f ? f.FlexPipeType : fi?.Symbol;
        var c = new Composant
        {
            Id = Compat.Id(e.Id),
            // Les mots que testent Composant.EstTube et Analyse.Classer.
            Categorie = e is Pipe ? "Tube"
                      : e is FlexPipe ? "TubeSouple"
                      : e.Category != null && Compat.Bic(e.Category) == BuiltInCategory.OST_PipeFitting ? "Raccord"
                      : "Accessoire",
            // Raccords et vannes : le type de pièce de leur famille (Elbow, Tee, ValveNormal…).
            TypePiece = (fi?.MEPModel as MechanicalFitting)?.PartType.ToString() ?? "",
            Famille = type?.FamilyName ?? "",
            Type = type?.Name ?? "",
            Taille = Texte(e, BuiltInParameter.RBS_CALCULATED_SIZE),
            Systeme = Texte(e, BuiltInParameter.RBS_SYSTEM_NAME_PARAM),
            DiametreNominal = Longueur(e, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM),
        };

        // Épaisseur : la moitié de l'écart des diamètres extérieur et intérieur, s'ils sont connus.
        double exterieur = Longueur(e, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
        double interieur = Longueur(e, BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM);
        if (exterieur > 0 && interieur > 0) c.Epaisseur = (exterieur - interieur) / 2;

        // Matériau et schedule : ceux du segment du tube.
        if (e is Pipe tube && tube.PipeSegment is { } segment)
        {
            c.Materiau = doc.GetElement(segment.MaterialId)?.Name ?? "";
            c.Schedule = doc.GetElement(segment.ScheduleTypeId)?.Name ?? "";
        }

        var gestionnaire = e is MEPCurve courbe ? courbe.ConnectorManager : fi?.MEPModel?.ConnectorManager;
        if (gestionnaire != null)
            foreach (Connector k in gestionnaire.Connectors)
                if (k.Domain == Domain.DomainPiping) c.Connecteurs.Add(Point(e, k));
        return c;
    }

    /// <summary>
    /// Un connecteur : position, direction sortante et diamètre en mm ; et, s'il est joint
    /// physiquement au connecteur d'un autre élément, cet élément et ce connecteur.
    /// </summary>
    private static Connecteur Point(Element e, Connector k)
    {
        XYZ o = k.Origin, z = k.CoordinateSystem.BasisZ;
        var point = new Connecteur
        {
            Index = k.Id,
            Position = new V3(o.X, o.Y, o.Z) * Mm,
            Direction = new V3(z.X, z.Y, z.Z).Unitaire,
            Diametre = k.Radius * 2 * Mm,
        };
        foreach (Connector autre in k.AllRefs)
        {
            // Les liens logiques (vers le système) et ceux de l'élément lui-même ne sont pas des joints.
            if (autre.Owner == null || autre.Owner.Id == e.Id || (autre.ConnectorType & ConnectorType.Physical) == 0) continue;
            point.VersComposant = Compat.Id(autre.Owner.Id);
            point.VersConnecteur = autre.Id;
            break;
        }
        return point;
    }

    private static string Texte(Element e, BuiltInParameter bip) => e.get_Parameter(bip)?.AsString() ?? "";

    /// <summary>Une longueur en mm ; 0 quand l'élément n'a pas le paramètre ou qu'il est vide.</summary>
    private static double Longueur(Element e, BuiltInParameter bip) =>
        e.get_Parameter(bip) is { HasValue: true } p ? p.AsDouble() * Mm : 0;
}
