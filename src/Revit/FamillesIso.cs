using System.IO;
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

    /// <summary>Gabarit de chaque famille : l'axe est à base de ligne, le repère est un point.</summary>
    private static readonly (string Nom, string Gabarit)[] Familles =
    {
        (Axe, "Metric Generic Model line based.rft"),
        (Id, "Metric Generic Model.rft"),
    };

    /// <summary>Vrai pour une instance d'une famille de l'iso : pas une pièce de l'isométrie.</summary>
    public static bool EstAjoutIso(Element e) =>
        e is FamilyInstance fi && fi.Symbol != null && (fi.Symbol.FamilyName == Axe || fi.Symbol.FamilyName == Id);

    /// <summary>Le type de la famille de l'iso chargé dans le projet, activé ; null s'il n'y est pas.</summary>
    public static FamilySymbol Symbole(Document doc, string famille)
    {
        // Activate changes the document, so an inactive type needs an open transaction here.
        FamilySymbol s = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(t => t.FamilyName == famille);
        if (s != null && !s.IsActive) s.Activate();
        return s;
    }

    /// <summary>Charge « ISO - Axe » et « ISO - ID » s'il le faut ; une ligne par famille créée dans gerees.</summary>
    /// <remarks>Hors de toute transaction : chaque famille manquante est créée dans un document de famille
    /// (gabarit de modèle générique), avec sa sous-catégorie du même nom — celle que les autres vues masquent — et, pour l'axe, son segment,
    /// enregistrée dans le dossier temporaire puis chargée dans le projet, dans sa propre transaction.</remarks>
    public static void Assurer(Document doc, List<string> gerees)
    {
        var app = doc.Application;
        foreach (var (nom, gabarit) in Familles)
        {
            // A family already loaded under this name is kept as it is and never rebuilt.
            if (new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Any(t => t.FamilyName == nom)) continue;
            try
            {
                // One fixed file per family name. It is deleted before SaveAs, because SaveAs
                // without options does not overwrite.
                string chemin = Path.Combine(Path.GetTempPath(), "IsoTuyauterie", nom + ".rfa");
                Document famille = app.NewFamilyDocument(Path.Combine(app.FamilyTemplatePath, gabarit));
                // The family document is closed without saving even when a step fails. Its changes
                // are already in the .rfa by then.
                try
                {
                    using (var t = new Transaction(famille, nom))
                    {
                        t.Start();
                        // The subcategory carries the family name; CategoriesAxes looks it up
                        // under Generic Model to hide it outside the isos.
                        Category sous = famille.Settings.Categories.NewSubcategory(famille.OwnerFamily.FamilyCategory, nom);
                        if (nom == Axe) Segment(famille, sous);
                        // A rolled-back edit throws, so an incomplete family is never saved or
                        // loaded.
                        if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("modifications annulées par Revit");
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(chemin));
                    if (File.Exists(chemin)) File.Delete(chemin);
                    famille.SaveAs(chemin);
                }
                finally { famille.Close(false); }

                // Loading needs its own transaction on the project, so Assurer must be called
                // while no transaction is open.
                using (var t = new Transaction(doc, "Famille " + nom))
                {
                    t.Start();
                    if (!doc.LoadFamily(chemin, out Family f) || f == null) throw new InvalidOperationException("chargement refusé");
                    foreach (ElementId id in f.GetFamilySymbolIds())
                        if (doc.GetElement(id) is FamilySymbol s && !s.IsActive) s.Activate();
                    if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("chargement annulé par Revit");
                }
                gerees.Add($"Famille « {nom} » créée et chargée dans le projet.");
            }
            catch (Exception ex)
            {
                // A failure is reported for this family only, and the loop goes on with the next
                // one.
                gerees.Add($"Famille « {nom} » non chargée : {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Le segment d'axe : une ligne de modèle sur la sous-catégorie, d'un plan de bout du gabarit à base de ligne
    /// à l'autre (ses références Left et Right), chaque bout aligné et verrouillé sur son plan pour que la ligne
    /// suive la longueur donnée à chaque instance.
    /// </summary>
    private static void Segment(Document famille, Category sous)
    {
        // Planes with a normal along X are the end planes. Sorted by X, the first and last are
        // taken as the two ends. A template without such a plane throws here, and Assurer reports
        // it.
        List<ReferencePlane> plans = new FilteredElementCollector(famille).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>()
            .Where(p => Math.Abs(p.GetPlane().Normal.X) > 0.99).OrderBy(p => p.GetPlane().Origin.X).ToList();
        ReferencePlane gauche = plans[0], droite = plans[^1];
        XYZ debut = new(gauche.GetPlane().Origin.X, 0, 0), fin = new(droite.GetPlane().Origin.X, 0, 0);
        ModelCurve ligne = famille.FamilyCreate.NewModelCurve(Line.CreateBound(debut, fin),
            SketchPlane.Create(famille, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, debut)));
        ligne.Subcategory = sous.GetGraphicsStyle(GraphicsStyleType.Projection);
        // NewAlignment : un alignement verrouillé, dans le plan du niveau de référence.
        View vue = new FilteredElementCollector(famille).OfClass(typeof(ViewPlan)).Cast<View>().First();
        // Start point to the first plane and end point to the last, matching how the line was
        // created, so the segment stretches with the instance length.
        famille.FamilyCreate.NewAlignment(vue, gauche.GetReference(), ligne.GeometryCurve.GetEndPointReference(0));
        famille.FamilyCreate.NewAlignment(vue, droite.GetReference(), ligne.GeometryCurve.GetEndPointReference(1));
    }
}
