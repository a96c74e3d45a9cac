using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using IsoTuyauterie.Coeur;

namespace IsoTuyauterie.Revit;

/// <summary>La vue 3D « ISO 3D - &lt;assemblage&gt; » : iso à l'échelle, axes, cotes rouges, textes, nomenclatures.</summary>
/// <remarks>
/// Le quadrant q se regarde comme le Dessinateur le projette : œil au Sud-Ouest au-dessus pour q = 0,
/// avant (1, 1, −1)/√3, haut (1, 1, 2)/√6, droite = avant × haut = (1, −1, 0)/√2, le tout tourné de
/// −q·π/2 autour de Z. Le dessin de présentation reçoit la projection de la vue : un point du modèle
/// (mm) → ((p − c)·droite, (p − c)·haut) / échelle, en mm sur le papier, c le centre de l'assemblage.
/// Les axes se cachent hors de leur iso par leurs sous-catégories (vues et gabarits), et d'une iso à
/// l'autre élément par élément.
/// </remarks>
internal static class Iso3D
{
    /// <summary>Style de ligne des axes en lignes de modèle : celui des axes de présentation du rendu 2D.</summary>
    public const string StyleAxe = "ISO - Axe (tirets rouges)";

    /// <summary>
    /// Millimetres per foot. Revit works in feet, and Xyz divides millimetres by this.
    /// </summary>
    private const double Pied = 304.8;
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Échelles usuelles (1:n) essayées quand Echelle3D vaut 0.</summary>
    private static readonly int[] Echelles = { 1, 2, 5, 10, 15, 20, 25, 30, 40, 50, 75, 100, 150, 200, 250, 500 };

    /// <summary>Zone utile d'un A3 paysage, en mm.</summary>
    private const double LargeurA3 = 390, HauteurA3 = 267;

    /// <summary>Quadrant de la dernière vue générée.</summary>
    public static int DernierQuadrant;

    /// <summary>Le nom s'il est libre, sinon « nom (2) », « nom (3) »…</summary>
    public static string NomVueLibre(Document doc, string nom) => Nomenclatures.NomLibre(doc, nom);

    /// <summary>Repère de la vue : direction du regard, haut et droite de l'écran.</summary>
    private readonly record struct Repere(V3 Avant, V3 Haut)
    {
        /// <summary>
        /// For q = 0: (1, 1, −1) × (1, 1, 2) = (3, −3, 0). Divided by √3·√6 = 3√2, that is (1, −1,
        /// 0)/√2, matching the remarks.
        /// </summary>
        public V3 Droite => Maths.Vectoriel(Avant, Haut);

        /// <summary>Le quadrant le plus proche de la direction du regard.</summary>
        public int Quadrant => ((int)Math.Round((Math.PI / 4 - Math.Atan2(Avant.Y, Avant.X)) / (Math.PI / 2)) % 4 + 4) % 4;

        public static Repere DuQuadrant(int q) =>
            new(new V3(1, 1, -1).Unitaire.TourneZ(-q * Math.PI / 2), new V3(1, 1, 2).Unitaire.TourneZ(-q * Math.PI / 2));

        /// <summary>
        /// The forward component is dropped. Lengths stay in the input unit until the caller
        /// divides by the scale.
        /// </summary>
        public V2 Projeter(V3 d) => new(d.Dot(Droite), d.Dot(Haut));
    }

    /// <summary>
    /// Only positions are converted. Direction and V copy components unchanged and are used for
    /// unitless directions.
    /// </summary>
    private static XYZ Xyz(V3 mm) => new(mm.X / Pied, mm.Y / Pied, mm.Z / Pied);
    private static XYZ Direction(V3 v) => new(v.X, v.Y, v.Z);
    private static V3 V(XYZ p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// Crée la vue iso de l'assemblage, ou met à jour l'existante (orientation, échelle et place sur la
    /// feuille gardées) : axes, cotes, textes, soudures, fiches et nomenclatures recalculés.
    /// </summary>
    public static View3D Generer(Document doc, AssemblyInstance asm, Reglages reglages, View3D existante,
                                 List<string> alertes, int orientation, string nom)
    {
        Reseau reseau = Extraction.Lire(doc, asm, alertes);
        string signature = reseau.Signature(); // l'assemblage tel que lu, avant que l'analyse ne joigne ses connecteurs
        Analyse analyse = Analyse.Construire(reseau, reglages);
        DonneesIso ancienne = existante == null ? null : Stockage.Lire(existante);
        var points = analyse.Noeuds.Select(n => n.PointModele).ToList();
        // The centre of the bounding box of the nodes, not their average; with no nodes it is the
        // origin. Projection and VersModele both measure from it.
        V3 centre = points.Count == 0 ? V3.Zero
            : new V3((points.Min(p => p.X) + points.Max(p => p.X)) / 2, (points.Min(p => p.Y) + points.Max(p => p.Y)) / 2,
                     (points.Min(p => p.Z) + points.Max(p => p.Z)) / 2);

        // 1. La vue : l'existante garde son orientation et son échelle ; une neuve prend le quadrant
        // demandé, sinon celui qui croise le moins de tronçons.
        View3D vue = existante;
        Repere repere;
        if (vue != null)
        {
            ViewOrientation3D o = vue.GetOrientation();
            repere = new Repere(V(o.ForwardDirection), V(o.UpDirection));
            // A project view is not linked to the assembly, so members added since the isolation
            // are shown again.
            if (vue.AssociatedAssemblyInstanceId != asm.Id) Montrer(doc, vue, asm);
        }
        else
        {
            // Orientation 0 to 3 is forced; any other value picks the quadrant with the fewest
            // crossings. OrderBy is stable, so ties go to the lowest quadrant.
            int q = orientation is >= 0 and <= 3 ? orientation
                : Enumerable.Range(0, 4).OrderBy(k => Iso.Croisements(analyse.Aretes, n => DuQuadrant(k, n.PointModele))).First();
            repere = Repere.DuQuadrant(q);
            vue = CreerVue(doc, asm, reglages, nom ?? "ISO 3D - " + asm.AssemblyTypeName);
            // Revit's argument order is eye, up, forward. The eye sits on the centre, in feet.
            vue.SetOrientation(new ViewOrientation3D(Xyz(centre), Direction(repere.Haut), Direction(repere.Avant)));
            vue.SaveOrientationAndLock();
            vue.Scale = reglages.Echelle3D > 0 ? reglages.Echelle3D : EchelleA3(points.Select(p => repere.Projeter(p)).ToList(), reglages);
        }
        // For q = 0 the forward direction (1, 1, −1) has atan2 = π/4, giving 0. The double modulo
        // keeps negative results in 0..3. An existing view may have been turned by hand, so this
        // is the nearest quadrant.
        DernierQuadrant = repere.Quadrant;
        // The scale is read back from the view, so a kept view uses its own scale and not the
        // settings.
        double echelle = vue.Scale;

        // 2. Ce qu'une génération précédente a dessiné dans la vue s'en va.
        if (ancienne != null)
            foreach (ElementId id in ancienne.Annotations.Where(id => doc.GetElement(id) != null))
                try { doc.Delete(id); }
                catch (Exception ex) { alertes.Add("Annotation précédente non supprimée : " + ex.Message); }

        // 3. Les pièces en fond : transparentes, arêtes à la couleur des réglages.
        try
        {
            // Transparency is clamped to Revit's 0 to 100 range.
            var fond = new OverrideGraphicSettings().SetSurfaceTransparency(Math.Clamp(reglages.Transparence, 0, 100))
                                                    .SetProjectionLineColor(Couleurs.De(reglages.CouleurAretes));
            // Axes and welds added by the iso are left out, so they keep their own red and blue
            // overrides.
            foreach (ElementId id in asm.GetMemberIds().Where(id => !FamillesIso.EstAjoutIso(doc.GetElement(id))))
                vue.SetElementOverrides(id, fond);
        }
        catch (Exception ex) { alertes.Add("Transparence des pièces non appliquée : " + ex.Message); }

        // 4. Le dessin de présentation, projeté comme la vue.
        V2 Projection(V3 p) => repere.Projeter(p - centre) / echelle;
        // The inverse of Projection, on the plane through the centre. At scale 20, paper point
        // (10, 0) lands 200 mm from the centre along Droite.
        XYZ VersModele(V2 q) => Xyz(centre + repere.Droite * (q.X * echelle) + repere.Haut * (q.Y * echelle));
        Dessin dessin = Dessinateur.Dessiner(analyse, new OptionsDessin
        {
            Presentation = true, Projection = Projection, Cartouche = false, Tableaux = false, Renvoi = Nomenclatures.Renvois(doc),
        });
        alertes.AddRange(dessin.Alertes);
        var parametres = Nomenclatures.Parametres(doc);

        // 5. Axes, cotes, textes, soudures : tout ce qui est créé est noté pour la prochaine mise à jour.
        var crees = new List<ElementId>();
        var rendu = new RenduRevit(doc, reglages);
        var axes = Axes(doc, asm, vue, reglages, rendu, dessin, crees, alertes);
        int replis = 0;
        foreach (Cote c in dessin.Cotes)
        {
            // An offset longer than 1.5 × DecalageCote goes on the second row. With DecalageCote
            // 8, an offset of 13 is placed at PremiereRangee + EcartRangees.
            double rangee = reglages.PremiereRangee + (c.Decalage.Longueur > reglages.DecalageCote * 1.5 ? reglages.EcartRangees : 0);
            V2 decalage = c.Decalage.Unitaire * rangee;
            // The paper offset times the scale gives model millimetres in the view plane, so every
            // dimension line sits at the same distance on paper.
            Dimension dim = Coter(doc, vue, c, axes, (repere.Droite * decalage.X + repere.Haut * decalage.Y) * echelle);
            if (dim != null)
            {
                rendu.Rougir(dim, c.Valeur);
                crees.Add(dim.Id);
                continue;
            }
            // Sans référence, la cote devient un texte rouge sur sa rangée.
            replis++;
            V2 a = c.A + decalage, b = c.B + decalage;
            // The fallback text joins dessin.Textes before Textes3D runs, so it is placed with the
            // other texts.
            dessin.Textes.Add(new Texte((a + b) * 0.5 + c.Decalage.Unitaire * 1.6, c.Valeur, Maths.AngleLisible((b - a).Angle)) { Rouge = true });
        }
        if (replis > 0) alertes.Add(replis + " cote(s) posée(s) en texte (référence impossible dans Revit).");
        crees.AddRange(rendu.Textes3D(vue, dessin, VersModele));
        alertes.AddRange(rendu.Alertes);

        var fiches = Fiches.Calculer(analyse, dessin);
        // Welds are placed after Fiches, because their names come from the fiches.
        if (reglages.Soudures) crees.AddRange(Soudures(doc, asm, vue, analyse, fiches, reglages, alertes));

        // 6. Fiches et nomenclatures, puis les données de la vue.
        Nomenclatures.EcrireFiches(doc, asm, fiches);
        var nomenclatures = Nomenclatures.Creer(doc, asm, parametres, ancienne?.Nomenclatures, alertes, reglages, reglages.Soudures);
        // Annotations holds every created id, sketch planes included. The next run deletes them at
        // step 2, and CloisonnerAxes reads them.
        Stockage.Ecrire(vue, new DonneesIso
        {
            Assemblage = asm.Id, Signature = signature, Annotations = crees, Nomenclatures = nomenclatures,
        });

        // 7. Ses axes restent dans sa vue.
        MasquerAxesAilleurs(doc);
        // Hiding in non-iso views must come first; partitioning then restores each iso's own axes.
        CloisonnerAxes(doc);
        return vue;
    }

    private static V2 DuQuadrant(int q, V3 p) => Repere.DuQuadrant(q).Projeter(p);

    /// <summary>Vue d'assemblage, ou vue 3D du projet isolée à l'assemblage.</summary>
    private static View3D CreerVue(Document doc, AssemblyInstance asm, Reglages r, string nom)
    {
        View3D vue;
        if (r.VueAssemblage) vue = AssemblyViewUtils.Create3DOrthographic(doc, asm.Id);
        else
        {
            ViewFamilyType type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            vue = View3D.CreateIsometric(doc, type.Id);
            vue.IsolateElementsTemporary(asm.GetMemberIds().Append(asm.Id).ToList());
            // The isolation is made permanent so it outlasts the session; Montrer later reveals
            // new members.
            vue.ConvertTemporaryHideIsolateToPermanent();
        }
        vue.Name = NomVueLibre(doc, nom);
        return vue;
    }

    /// <summary>Vue du projet : les pièces entrées dans l'assemblage depuis l'isolement y reparaissent.</summary>
    private static void Montrer(Document doc, View3D vue, AssemblyInstance asm)
    {
        // Every member id is assumed to resolve to an element.
        var caches = asm.GetMemberIds().Where(id => doc.GetElement(id).IsHidden(vue)).ToList();
        if (caches.Count > 0) vue.UnhideElements(caches);
    }

    /// <summary>La plus petite échelle usuelle où l'iso et ses rangées de cotes tiennent dans un A3.</summary>
    private static int EchelleA3(List<V2> projetes, Reglages r)
    {
        if (projetes.Count == 0) return Echelles[0];
        double l = projetes.Max(p => p.X) - projetes.Min(p => p.X), h = projetes.Max(p => p.Y) - projetes.Min(p => p.Y);
        // The margin covers both sides: two rows of dimensions plus two text heights each.
        // Example: 10, 7 and 2.5 give 44 mm. An extent of 6000 × 3000 mm fails at 1:15 (444 > 390)
        // and fits at 1:20 (344 and 194).
        double marge = 2 * (r.PremiereRangee + r.EcartRangees + 2 * r.TailleTexte);
        foreach (int e in Echelles)
            if (l / e + marge <= LargeurA3 && h / e + marge <= HauteurA3) return e;
        // If nothing fits, the largest listed scale is used.
        return Echelles[^1];
    }

    /// <summary>
    /// Un axe par segment : instance de « ISO - Axe » ajoutée à l'assemblage dans une vue d'assemblage,
    /// sinon ligne de modèle du style des axes ; en tirets rouges dans la vue.
    /// </summary>
    private static List<(V3 De, V3 Vers, Element Axe)> Axes(Document doc, AssemblyInstance asm, View3D vue, Reglages r,
                                                           RenduRevit rendu, Dessin dessin, List<ElementId> crees, List<string> alertes)
    {
        var axes = new List<(V3, V3, Element)>();
        bool vueAssemblage = vue.AssociatedAssemblyInstanceId == asm.Id;
        // Family instances are used only in the assembly view. style stays null exactly when they
        // are used.
        FamilySymbol famille = vueAssemblage ? FamillesIso.Symbole(doc, FamillesIso.Axe) : null;
        Level niveau = famille == null ? null
            : new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
        GraphicsStyle style = null;
        if (famille == null || niveau == null)
        {
            if (vueAssemblage) alertes.Add($"Famille « {FamillesIso.Axe} » ou niveau absent : axes en lignes de modèle, hors de la vue d'assemblage.");
            style = rendu.Style(StyleAxe, 1, Couleurs.De(r.CouleurAxes), RenduRevit.MotifTirets(doc));
        }
        OverrideGraphicSettings tirets = null;
        try { tirets = new OverrideGraphicSettings().SetProjectionLineColor(Couleurs.De(r.CouleurAxes)).SetProjectionLinePatternId(RenduRevit.MotifTirets(doc)); }
        catch (Exception ex) { alertes.Add("Tirets des axes non appliqués : " + ex.Message); }

        foreach (var (de, vers) in dessin.SegmentsAxe)
        {
            try
            {
                XYZ a = Xyz(de), b = Xyz(vers);
                // A segment shorter than Revit's tolerance is skipped, since CreateBound rejects
                // it.
                if (a.DistanceTo(b) < doc.Application.ShortCurveTolerance) continue;
                Line ligne = Line.CreateBound(a, b);
                Element axe;
                if (style == null) axe = doc.Create.NewFamilyInstance(ligne, famille, niveau, StructuralType.NonStructural);
                else
                {
                    // A horizontal normal perpendicular to the segment gives a plane that contains
                    // it. For a vertical segment n vanishes, and a plane normal to Y still
                    // contains a Z line.
                    V3 d = vers - de, n = new(d.Y, -d.X, 0);   // normale horizontale, sinon selon Y pour un axe vertical
                    SketchPlane plan = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(Direction(n.Longueur > 1e-6 * d.Longueur ? n : V3.AxeY), a));
                    // The sketch plane is recorded so the next update deletes it too.
                    crees.Add(plan.Id);
                    ModelCurve courbe = doc.Create.NewModelCurve(ligne, plan);
                    courbe.LineStyle = style;
                    axe = courbe;
                }
                crees.Add(axe.Id);
                axes.Add((de, vers, axe));
                if (tirets != null) vue.SetElementOverrides(axe.Id, tirets);
            }
            catch (Exception ex) { alertes.Add("Axe non tracé : " + ex.Message); }
        }
        // Only family instances join the assembly. Model lines stay outside, as the alert at the
        // style choice says.
        if (style == null && axes.Count > 0)
            try { asm.AddMemberIds(axes.Select(x => x.Item3.Id).ToList()); }
            catch (Exception ex) { alertes.Add("Axes non ajoutés à l'assemblage : " + ex.Message); }
        return axes;
    }

    /// <summary>
    /// Cote entre les bouts d'axe aux points mesurés, sa ligne parallèle au segment mesuré et écartée
    /// dans le plan de la vue ; null quand un point n'a pas de référence.
    /// </summary>
    private static Dimension Coter(Document doc, View3D vue, Cote c, List<(V3 De, V3 Vers, Element Axe)> axes, V3 ecart)
    {
        // A dimension without both measured points returns null and falls back to a red text.
        if (c.PointA is not V3 pa || c.PointB is not V3 pb) return null;
        Reference ra = Bout(axes, pa), rb = Bout(axes, pb);
        if (ra == null || rb == null) return null;
        try
        {
            var refs = new ReferenceArray();
            refs.Append(ra);
            refs.Append(rb);
            return doc.Create.NewDimension(vue, Line.CreateBound(Xyz(pa + ecart), Xyz(pb + ecart)), refs);
        }
        catch { return null; }
    }

    /// <summary>Référence du bout d'axe au point donné (mm), null s'il n'y en a pas.</summary>
    private static Reference Bout(List<(V3 De, V3 Vers, Element Axe)> axes, V3 p)
    {
        foreach (var (de, vers, axe) in axes)
            for (int i = 0; i < 2; i++)
            {
                // An axis end within 0.6 mm of the point matches; the first match wins. i = 0 is
                // the start or Left reference, i = 1 the end or Right.
                if (((i == 0 ? de : vers) - p).Longueur >= 0.6) continue;
                if (axe is FamilyInstance fi)
                    return fi.GetReferences(i == 0 ? FamilyInstanceReferenceType.Left : FamilyInstanceReferenceType.Right).FirstOrDefault();
                return ((CurveElement)axe).GeometryCurve?.GetEndPointReference(i);
            }
        return null;
    }

    /// <summary>Une instance de « ISO - ID » par soudure numérotée, repérée pour la nomenclature des soudures.</summary>
    private static List<ElementId> Soudures(Document doc, AssemblyInstance asm, View3D vue, Analyse analyse,
                                            Dictionary<long, Fiche> fiches, Reglages r, List<string> alertes)
    {
        var crees = new List<ElementId>();
        FamilySymbol symbole = FamillesIso.Symbole(doc, FamillesIso.Id);
        if (symbole == null) return crees;
        var bleu = new OverrideGraphicSettings().SetProjectionLineColor(Couleurs.De(r.CouleurSoudures));
        // The repère when it is set, else the cutting repère, else the component designation.
        string Nom(Composant c) =>
            fiches.TryGetValue(c.Id, out Fiche f) && (f.Repere + f.RepereDebit).Length > 0 ? (f.Repere.Length > 0 ? f.Repere : f.RepereDebit) : c.Designation;
        // Only numbered welds get an instance.
        foreach (Soudure s in analyse.Soudures.Where(s => s.Numero > 0))
        {
            try
            {
                FamilyInstance e = doc.Create.NewFamilyInstance(Xyz(s.Position), symbole, StructuralType.NonStructural);
                Composant c = s.A ?? s.B;
                // The nominal diameter, else the first connector's diameter, else 0.
                double d = c == null ? 0 : c.DiametreNominal > 0 ? c.DiametreNominal : c.Connecteurs.FirstOrDefault()?.Diametre ?? 0;
                // The number is zero-padded, 7 → "0007", so text order matches numeric order up to
                // 9999.
                Nomenclatures.EcrireSoudure(e, "S" + s.Numero, string.Format(Fr, r.FormatDN, Math.Round(d)),
                    string.Join(" / ", new[] { s.A, s.B }.Where(x => x != null).Select(Nom)), s.Numero.ToString("0000"));
                vue.SetElementOverrides(e.Id, bleu);
                crees.Add(e.Id);
            }
            catch (Exception ex) { alertes.Add($"Soudure S{s.Numero} non placée : {ex.Message}"); }
        }
        if (crees.Count > 0)
            try { asm.AddMemberIds(crees); }
            catch (Exception ex) { alertes.Add("Soudures non ajoutées à l'assemblage : " + ex.Message); }
        return crees;
    }

    /// <summary>
    /// Vrai quand l'assemblage tel qu'il est n'a plus la signature enregistrée sur la vue — ou n'est plus
    /// là : asm est alors null (supprimé, ou démonté : plus aucune pièce).
    /// </summary>
    public static bool AChange(Document doc, View3D vue, out AssemblyInstance asm)
    {
        asm = null;
        DonneesIso donnees = Stockage.Lire(vue);
        if (donnees == null) return false;
        asm = doc.GetElement(donnees.Assemblage) as AssemblyInstance;
        // An assembly left with only iso additions counts as gone.
        if (asm != null && !asm.GetMemberIds().Any(id => !FamillesIso.EstAjoutIso(doc.GetElement(id)))) asm = null;
        if (asm == null) return true;
        // Any failure to read the assembly counts as a change.
        try { return Extraction.Lire(doc, asm, new List<string>()).Signature() != donnees.Signature; }
        catch { return true; }
    }

    /// <summary>Les cotes et textes « ISO … » que la vue possède.</summary>
    public static List<ElementId> AnnotationsIso(Document doc, View vue) =>
        new FilteredElementCollector(doc, vue.Id)
            .Where(e => e is Dimension or TextNote && e.OwnerViewId == vue.Id
                        && doc.GetElement(e.GetTypeId())?.Name.StartsWith("ISO") == true)
            .Select(e => e.Id).ToList();

    /// <summary>Sous-catégories des axes et repères de l'iso présentes dans le projet.</summary>
    private static List<Category> CategoriesAxes(Document doc)
    {
        // A subcategory missing from the project gives null and is dropped.
        Category Sous(BuiltInCategory bic, string nom) =>
            doc.Settings.Categories[bic] is Category c && c.SubCategories.Contains(nom) ? c.SubCategories[nom] : null;
        return new[] { Sous(BuiltInCategory.OST_Lines, StyleAxe), Sous(BuiltInCategory.OST_GenericModel, FamillesIso.Axe),
                       Sous(BuiltInCategory.OST_GenericModel, FamillesIso.Id) }.Where(c => c != null).ToList();
    }

    /// <summary>Masque les axes des isos dans une vue qui n'en est pas une, et dans son gabarit.</summary>
    public static void MasquerAxesDans(View vue)
    {
        // Sheets, schedules and isos are left alone. A template is handled directly, with no
        // second template.
        if (vue == null || vue is ViewSheet || vue is ViewSchedule || Stockage.Lire(vue) != null) return;
        Document doc = vue.Document;
        // The view's template is hidden too, so a template governing visibility does not bring the
        // axes back. Each refusal is ignored.
        View gabarit = vue.IsTemplate ? null : doc.GetElement(vue.ViewTemplateId) as View;
        foreach (Category c in CategoriesAxes(doc))
            foreach (View v in new[] { vue, gabarit }.Where(v => v != null && !v.GetCategoryHidden(c.Id)))
                try { v.SetCategoryHidden(c.Id, true); } catch { }
    }

    /// <summary>Masque les axes des isos dans toutes les autres vues, gabarits compris.</summary>
    public static void MasquerAxesAilleurs(Document doc)
    {
        // The collector is copied to a list before views are modified.
        foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList())
            MasquerAxesDans(v);
    }

    /// <summary>Chaque iso montre ses axes et repères, et masque ceux des autres isos.</summary>
    public static void CloisonnerAxes(Document doc)
    {
        var isos = Stockage.VuesIso(doc).ToList();
        // Only model elements, meaning axes, sketch-plane curves and welds, are kept. Ids that no
        // longer resolve fail the type test and are dropped.
        var ajouts = isos.ToDictionary(v => v.Id, v => Stockage.Lire(v).Annotations.Select(doc.GetElement)
            .Where(e => e is CurveElement or FamilyInstance && e.OwnerViewId == ElementId.InvalidElementId).ToList());
        var categories = CategoriesAxes(doc);
        foreach (View3D v in isos)
        {
            // The axis subcategories are shown again in every iso.
            foreach (Category c in categories.Where(c => v.GetCategoryHidden(c.Id)))
                try { v.SetCategoryHidden(c.Id, false); } catch { }
            // Only elements whose state must change are passed, which avoids empty or redundant
            // calls.
            var autres = ajouts.Where(kv => kv.Key != v.Id).SelectMany(kv => kv.Value).Where(e => !e.IsHidden(v)).Select(e => e.Id).ToList();
            var siens = ajouts[v.Id].Where(e => e.IsHidden(v)).Select(e => e.Id).ToList();
            try
            {
                // A refusal in one iso does not stop the others.
                if (autres.Count > 0) v.HideElements(autres);
                if (siens.Count > 0) v.UnhideElements(siens);
            }
            catch { }
        }
    }
}
