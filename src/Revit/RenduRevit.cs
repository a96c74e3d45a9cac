using System;
using System.Collections.Generic;
using System.Linq;
using IsoTuyauterie.Coeur;
using Autodesk.Revit.DB;

namespace IsoTuyauterie.Revit;

/// <summary>Dessine un Dessin dans une vue technique Revit (ViewDrafting) : traits de détail,
/// symboles (composant maître + copies alignées), textes et cotes. Puis regroupe en GroupType
/// nommés chaque tableau de cotes / textes.</summary>
internal class RenduRevit
{
    private readonly Document _doc;
    private readonly Reglages _r;
    private View _vue;
    private double _k; // facteur unités papier -> unités internes Revit
    private Color CouleurCotes => Couleurs.De(_r.CouleurCotes);
    private Color CouleurAxes => Couleurs.De(_r.CouleurAxes);
    private Color CouleurTextes => Couleurs.De(_r.CouleurTextes);

    private readonly Dictionary<StyleTrait, GraphicsStyle> _styles = new();
    private readonly Dictionary<string, (ElementId id, V2 a, double angle)> _maitres = new();
    private readonly Dictionary<string, TextNoteType> _typesTexte = new();
    private readonly Dictionary<long, DimensionType> _typesCote = new();   // type de cote "rouge" par style source
    private readonly Dictionary<int, List<ElementId>> _groupes = new();

    // alertes (symboles absents, etc.)
    public readonly List<string> Alertes = new();

    public RenduRevit(Document doc, Reglages r)
    {
        _doc = doc;
        _r = r;
    }

    // conversion unités papier -> unités internes Revit, avec le facteur de la vue
    private XYZ P(V2 p) => new(p.X * _k, p.Y * _k, 0);

    public ViewDrafting Creer(Dessin d, string nomVue)
    {
        ViewFamilyType famille = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .First(v => v.ViewFamily == ViewFamily.Drafting);
        ViewDrafting view = ViewDrafting.Create(_doc, famille.Id);
        view.Name = nomVue;
        view.Scale = _r.EchelleVue;
        // 1 mm papier = EchelleVue mm dans le modèle, converti en pieds
        Rendre(view, _r.EchelleVue / 304.8, d);
        return view;
    }

    /// <summary>Dessine le dessin dans une vue donnée, avec le facteur papier -> modèle k.</summary>
    public void Rendre(View vue, double k, Dessin d)
    {
        _vue = vue;
        _k = k;

        _styles[StyleTrait.Axe] = d.Presentation ? Style("ISO - Axe (tirets rouges)", 1, CouleurAxes, MotifTirets(_doc)) : Style("ISO - Axe tuyauterie", 1, CouleurTextes);
        _styles[StyleTrait.Symbole] = Style("ISO - Symbole", 1, new Color(0, 0, 0));
        _styles[StyleTrait.Fin] = Style("ISO - Fin", 1, new Color(0, 0, 0));
        _styles[StyleTrait.Hachure] = Style("ISO - Hachure", 1, new Color(96, 96, 96));

        // 1 - traits de détail (axes, bouts droits, extrémités)
        DetailCurve[] courbes = new DetailCurve[d.Traits.Count];
        double min = _doc.Application.ShortCurveTolerance;
        for (int i = 0; i < d.Traits.Count; i++)
        {
            Trait t = d.Traits[i];
            XYZ p1 = P(t.A), p2 = P(t.B);
            // Revit rejects curves shorter than its short-curve tolerance, so the trait is
            // skipped. Its slot in courbes stays null, and any cote that points to it falls back
            // to red text.
            if (p1.DistanceTo(p2) < min) continue;
            DetailCurve dc = _doc.Create.NewDetailCurve(_vue, Line.CreateBound(p1, p2));
            dc.LineStyle = _styles[t.Style];
            courbes[i] = dc;
            Grouper(t.Groupe, dc.Id);
        }

        // 2 - symboles ISO (compas inclus) : composant maître + copies alignées
        foreach (Symbole s in d.Symboles)
        {
            try { PlacerSymbole(s); }
            catch (Exception ex) { Alertes.Add("Symbole " + s.Nom + " non placé : " + ex.Message); }
        }

        // 3 - textes
        foreach (Texte t in d.Textes) PlacerTexte(t);

        // 4 - cotes : dimensions natives Revit quand les références existent, sinon texte rouge
        int replis = 0;
        // Cotes are placed after the traits because they refer to DetailCurves by trait index in
        // courbes.
        foreach (Cote c in d.Cotes)
            if (!PlacerCote(c, courbes)) replis++;
        foreach (CoteAngle c in d.CotesAngle)
            if (!PlacerCoteAngle(c, courbes)) replis++;
        if (replis > 0) Alertes.Add(replis + " cote(s) posée(s) en texte (référence impossible dans Revit).");

        // 5 - regroupement : un GroupType nommé en créant le groupe.
        // Le nom inclut la VUE : deux dessins qui reprendraient le même titre de tableau
        // créeraient sinon deux GroupType de même nom.
        string suffixe = " - " + _vue.Name;
        // Groups are built only once every trait and text exists, because Grouper has collected
        // the ids of all of them. A failure on one table only adds an alert.
        foreach ((int id, List<ElementId> ids) in _groupes)
        {
            try
            {
                _doc.Create.NewGroup(ids).GroupType.Name = NomGroupeLibre("ISO - " + d.Groupes[id] + suffixe);
            }
            catch (Exception ex)
            {
                Alertes.Add("Tableau « " + d.Groupes[id] + " » non groupé : " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Textes d'un dessin ISO placés dans une vue 3D, positionnés dans le modèle par
    /// versModele. Les cotes d'angle y deviennent du texte rouge au milieu de leur arc.
    /// Renvoie les éléments créés.
    /// </summary>
    public List<ElementId> Textes3D(View3D vue, Dessin d, Func<V2, XYZ> versModele)
    {
        _vue = vue;
        // versModele already maps paper to model coordinates, so the paper factor is neutral here.
        _k = 1.0;
        List<ElementId> crees = new();
        foreach (Texte t in d.Textes)
        {
            ElementId id = Texte3D(t, versModele);
            if (id != null) crees.Add(id);
        }
        // angles : texte au milieu de chaque arc
        foreach (CoteAngle c in d.CotesAngle)
        {
            // da is brought into (-π, π] so that the label sits on the bisector of the shorter
            // arc. For example, Dir1 at 170° and Dir2 at -170° give a raw da of -340°, which
            // becomes +20°, so the label goes at 180°.
            double a0 = c.Dir1.Angle, da = c.Dir2.Angle - a0;
            while (da <= -Math.PI) da += 2 * Math.PI;
            while (da > Math.PI) da -= 2 * Math.PI;
            // The label sits 2.2 paper units outside the arc radius, the same place
            // PlacerCoteAngle uses for its fallback.
            ElementId id = Texte3D(new Texte(c.Centre + V2.Polaire(a0 + da / 2, c.Rayon + 2.2), "angle " + c.Valeur, 0) { Rouge = true }, versModele);
            if (id != null) crees.Add(id);
        }
        return crees;
    }

    /// <summary>Cote rouge : type de cote rouge dérivé du type courant, et valeur imposée
    /// à la place de celle que Revit mesure.</summary>
    public void Rougir(Dimension dim, string valeur)
    {
        DimensionType t = TypeCoteRouge(dim.DimensionType);
        // A refused type swap is ignored, and the forced value is applied anyway.
        if (t != null) try { dim.DimensionType = t; } catch { }
        dim.ValueOverride = valeur;
    }

    public ElementId Texte3D(Texte t, Func<V2, XYZ> versModele)
    {
        // A size of zero or less means the default text size from the settings.
        double taille = t.Taille > 0 ? t.Taille : _r.TailleTexte;
        TextNoteOptions opts = new(TypeTexte(taille, t.Cadre, t.Rouge, t.Gras, t.Bleu).Id)
        {
            HorizontalAlignment = t.Alignement == Alignement.Centre ? HorizontalTextAlignment.Center : HorizontalTextAlignment.Left,
            VerticalAlignment = t.Alignement == Alignement.Gauche ? VerticalTextAlignment.Bottom : VerticalTextAlignment.Middle,
            Rotation = t.Angle,
            KeepRotatedTextReadable = true,
        };
        try
        {
            // Line breaks are passed to Revit as carriage returns. A failure returns null and adds
            // an alert instead of throwing.
            var tn = TextNote.Create(_doc, _vue.Id, versModele(t.Position), t.Contenu.Replace("\n", "\r"), opts);
            return tn.Id;
        }
        catch (Exception ex)
        {
            Alertes.Add("Texte « " + t.Contenu + " » non placé : " + ex.Message);
            return null;
        }
    }

    private void Grouper(int g, ElementId id)
    {
        // A group number of zero or less means the element belongs to no table.
        if (g <= 0) return;
        if (!_groupes.TryGetValue(g, out List<ElementId> l)) _groupes[g] = l = new List<ElementId>();
        l.Add(id);
    }

    /// <summary>Nom de GroupType inexistant : le nom demandé, puis « (2) », « (3) »… si déjà pris.</summary>
    private string NomGroupeLibre(string nom)
    {
        HashSet<string> pris = new(new FilteredElementCollector(_doc).OfClass(typeof(GroupType)).Select(x => x.Name));
        if (!pris.Contains(nom)) return nom;
        // The first clash gives "(2)", and the count goes up until a name is free. Names are read
        // once per call.
        for (int n = 2; ; n++) if (!pris.Contains(nom + " (" + n + ")")) return nom + " (" + n + ")";
    }

    // Sous-catégorie de lignes (poids, motif, couleur) et son style graphique de projection.
    internal GraphicsStyle Style(string nom, int poids, Color couleur, ElementId motif = null)
    {
        Category cat = _doc.Settings.Categories[BuiltInCategory.OST_Lines];
        Category sous;
        // An existing subcategory keeps its weight and pattern. Only the colour is pushed again
        // from the settings.
        if (cat.SubCategories.Contains(nom))
        {
            sous = cat.SubCategories[nom];
        }
        else
        {
            sous = _doc.Settings.Categories.NewSubcategory(cat, nom);
            sous.SetLineWeight(poids, GraphicsStyleType.Projection);
            if (motif != null && motif != ElementId.InvalidElementId) sous.SetLinePatternId(motif, GraphicsStyleType.Projection);
        }
        // Remet la couleur du RÉGLAGE, y compris sur une sous-catégorie existante.
        try { if (!Couleurs.Egales(sous.LineColor, couleur)) sous.LineColor = couleur; } catch { }
        return sous.GetGraphicsStyle(GraphicsStyleType.Projection);
    }

    /// <summary>Motif de tirets « ISO - Tirets », créé s'il n'existe pas encore.
    /// Tiret 2,5 mm / espace 1,2 mm.</summary>
    public static ElementId MotifTirets(Document doc)
    {
        LinePatternElement existant = LinePatternElement.GetLinePatternElementByName(doc, "ISO - Tirets");
        if (existant != null) return existant.Id;
        LinePattern lp = new("ISO - Tirets");
        // Lengths are in feet: 2.5 / 304.8 and 1.2 / 304.8. An existing pattern with this name is
        // returned unchanged.
        lp.SetSegments(new List<LinePatternSegment> {
            new(LinePatternSegmentType.Dash, 0.008202099737532808),     // 2,5 mm
            new(LinePatternSegmentType.Space, 0.003937007874015748),    // 1,2 mm
        });
        return LinePatternElement.Create(doc, lp).Id;
    }

    /// <summary>Type de texte « ISO n mm » (gras, rouge, bleu, repère encadré), créé au besoin
    /// en dupliquant le premier type de texte du projet.</summary>
    private TextNoteType TypeTexte(double taille, bool cadre, bool rouge, bool gras, bool bleu = false)
    {
        // The name encodes every flag, so each combination gets its own type. A size of 2.5 with
        // gras and rouge gives "ISO 2.5 mm gras rouge" (the decimal separator follows the current
        // culture). Sizes that round to the same two decimals share a type.
        string nom = $"ISO {taille:0.0#} mm" + (gras ? " gras" : "") + (rouge ? " rouge" : "") + (bleu ? " bleu" : "") + (cadre ? " repère" : "");
        if (_typesTexte.TryGetValue(nom, out TextNoteType t)) return t;
        List<TextNoteType> types = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
        t = types.FirstOrDefault(x => x.Name == nom);
        if (t == null)
        {
            // Settings not set below are inherited from the first text type of the project.
            t = (TextNoteType)types.First().Duplicate(nom);
            // The size goes from millimetres to feet: 2.5 mm gives about 0.0082 ft.
            Regler(t, BuiltInParameter.TEXT_SIZE, taille / 304.8);
            Regler(t, BuiltInParameter.TEXT_BOX_VISIBILITY, cadre ? 1 : 0);
            Regler(t, BuiltInParameter.TEXT_BACKGROUND, 1);
            Regler(t, BuiltInParameter.TEXT_STYLE_BOLD, gras ? 1 : 0);
            Regler(t, BuiltInParameter.TEXT_WIDTH_SCALE, 1);
            t.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set("Arial");
        }
        // The colour is reapplied even to a type that already exists, so changed settings take
        // effect. Rouge takes priority over bleu, and bleu over the plain text colour.
        Regler(t, BuiltInParameter.LINE_COLOR, Couleurs.Int(Couleurs.De(rouge ? _r.CouleurCotes : bleu ? _r.CouleurSoudures : _r.CouleurTextes)));
        _typesTexte[nom] = t;
        return t;
    }

    /// <summary>Type de cote dérivé du type source (même style : linéaire, angulaire…), mais
    /// rouge, en Arial et à la taille de texte réglée.</summary>
    private DimensionType TypeCoteRouge(DimensionType source)
    {
        if (source == null) return null;
        // The cache is keyed on the style type, so all sources with the same style (linear,
        // angular…) share one red type.
        long cle = (long)source.StyleType;
        if (_typesCote.TryGetValue(cle, out DimensionType t)) return t;
        string nom = "ISO - Cote rouge" + (source.StyleType == DimensionStyleType.Linear ? "" : " (" + source.StyleType + ")");
        t = new FilteredElementCollector(_doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
            .FirstOrDefault(x => x.Name == nom && x.StyleType == source.StyleType);
        if (t == null)
        {
            t = (DimensionType)source.Duplicate(nom);
            Regler(t, BuiltInParameter.TEXT_WIDTH_SCALE, 1);
            t.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set("Arial");
        }
        // Colour and text size are forced again each time, so an existing "ISO - Cote rouge"
        // follows the current settings.
        Regler(t, BuiltInParameter.LINE_COLOR, Couleurs.Int(CouleurCotes));
        Regler(t, BuiltInParameter.TEXT_SIZE, _r.TailleTexte / 304.8);
        _typesCote[cle] = t;
        return t;
    }

    /// <summary>
    /// Separate double and int overloads pick the matching Parameter.Set. A missing or read-only
    /// parameter is skipped silently.
    /// </summary>
    private static void Regler(Element e, BuiltInParameter bip, double v)
    {
        Parameter p = e.get_Parameter(bip);
        if (p != null && !p.IsReadOnly) p.Set(v);
    }

    private static void Regler(Element e, BuiltInParameter bip, int v)
    {
        Parameter p = e.get_Parameter(bip);
        if (p != null && !p.IsReadOnly) p.Set(v);
    }

    /// <summary>Place un symbole : famille du projet si le réglage en désigne une, sinon symbole
    /// ISO dessiné une fois en groupe maître puis copié et tourné pour les suivants.</summary>
    private void PlacerSymbole(Symbole s)
    {
        string source = _r.SourceSymbole(s.Nom, s.Designation);
        if (!string.IsNullOrWhiteSpace(source))
        {
            // A source with the ISO prefix swaps in another built-in ISO symbol, but only when it
            // is a known name different from the current one. Otherwise the symbol is drawn as is.
            if (source.StartsWith(Reglages.PrefixeIso))
            {
                string autre = source.Substring(Reglages.PrefixeIso.Length).Trim();
                if (autre != s.Nom && Symboles.Noms.Contains(autre))
                    s = new Symbole(autre, s.Position, s.Angle, s.ComposantId) { Designation = s.Designation };
            }
            else if (PlacerFamille(s, source))
            {
                return;
            }
        }

        // The master was rotated by its own angle, so the copy is rotated only by the difference.
        // A master at 90° and a new symbol at 0° gives a rotation of -90°, about the copy's
        // position.
        if (_maitres.TryGetValue(s.Nom, out (ElementId id, V2 a, double angle) maitre))
        {
            ElementId copie = ElementTransformUtils.CopyElement(_doc, maitre.id, P(s.Position) - P(maitre.a)).First();
            Tourner(copie, s.Position, s.Angle - maitre.angle);
            Marquer(copie, s);
            return;
        }

        List<ElementId> ids = new();
        if (s.Nom == "Soudure")
        {
            FilledRegion point = PointPlein(s.Position, 0.9);
            if (point != null) ids.Add(point.Id);
        }
        else
        {
            GraphicsStyle style = s.Nom == "Pente" ? Style("ISO - Pente (rouge)", 1, CouleurCotes) : _styles[StyleTrait.Symbole];
            foreach ((V2 a, V2 b) in Symboles.Traits(s.Nom))
            {
                XYZ p1 = P(s.Position + a), p2 = P(s.Position + b);
                if (p1.DistanceTo(p2) < _doc.Application.ShortCurveTolerance) continue;
                DetailCurve dc = _doc.Create.NewDetailCurve(_vue, Line.CreateBound(p1, p2));
                dc.LineStyle = style;
                ids.Add(dc.Id);
            }
        }
        // When nothing was drawn, no master is recorded, and the next symbol with this name tries
        // drawing again.
        if (ids.Count == 0) return;

        Group groupe = _doc.Create.NewGroup(ids);
        string nomType = s.Nom == "Soudure" ? "ISO - Point de soudure" : "ISO - " + s.Nom;
        // If a GroupType with this name and category already exists, it is reused and the type
        // Revit just created is deleted. This keeps one type per symbol name across runs.
        GroupType existant = new FilteredElementCollector(_doc).OfClass(typeof(GroupType)).Cast<GroupType>()
            .FirstOrDefault(x => x.Name == nomType && x.Category != null && groupe.GroupType.Category != null
                                 && x.Category.Id == groupe.GroupType.Category.Id);
        if (existant != null)
        {
            ElementId ancien = groupe.GroupType.Id;
            groupe.GroupType = existant;
            _doc.Delete(ancien);
        }
        else
        {
            groupe.GroupType.Name = nomType;
        }
        // The master is rotated only after its type is settled. Its position and angle are stored
        // as the reference for later copies.
        Tourner(groupe.Id, s.Position, s.Angle);
        Marquer(groupe.Id, s);
        // Masters are kept for the life of this RenduRevit, one per symbol name.
        _maitres[s.Nom] = (groupe.Id, s.Position, s.Angle);
    }

    /// <summary>Disque plein (point de soudure) de rayon donné en unités papier.</summary>
    private FilledRegion PointPlein(V2 centre, double rayonPapier)
    {
        try
        {
            FilledRegionType type = TypeRegionPleine("ISO - Point de soudure", Couleurs.De(_r.CouleurSoudures));
            if (type == null) return null;
            XYZ c = P(centre);
            // The radius goes from paper units to model units. At scale 50, 0.9 × 0.164 ≈ 0.148
            // ft.
            double rayon = rayonPapier * _k;
            CurveLoop boucle = new();
            boucle.Append(Arc.Create(c, rayon, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
            boucle.Append(Arc.Create(c, rayon, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
            return FilledRegion.Create(_doc, type.Id, _vue.Id, new List<CurveLoop> { boucle });
        }
        catch (Exception ex)
        {
            Alertes.Add("Point de soudure non dessiné : " + ex.Message);
            return null;
        }
    }

    /// <summary>Type de région remplie pleine et opaque à la couleur voulue, créé au besoin.</summary>
    private FilledRegionType TypeRegionPleine(string nom, Color couleur)
    {
        List<FilledRegionType> types = new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
        FilledRegionType t = types.FirstOrDefault(x => x.Name == nom);
        if (t == null)
        {
            // With no filled region type to duplicate, null is returned and no weld dot is drawn.
            if (types.Count == 0) return null;
            t = (FilledRegionType)types[0].Duplicate(nom);
            FillPatternElement plein = new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
            if (plein != null) t.ForegroundPatternId = plein.Id;
            // Having no background pattern and no masking leaves only the solid foreground
            // visible.
            t.BackgroundPatternId = ElementId.InvalidElementId;
            t.IsMasking = false;
        }
        if (!Couleurs.Egales(t.ForegroundPatternColor, couleur)) t.ForegroundPatternColor = couleur;
        return t;
    }

    /// <summary>Place la famille du projet nommée « Famille : Type ». Faux si absente ou en
    /// échec : le symbole ISO prend alors le relais.</summary>
    private bool PlacerFamille(Symbole s, string source)
    {
        // The match uses the "Famille : Type" text built by NomFamille, so the settings must store
        // that exact form.
        FamilySymbol fs = SymbolesProjet(_doc).FirstOrDefault(t => NomFamille(t) == source);
        if (fs == null)
        {
            Alertes.Add("Symbole « " + source + " » introuvable dans le projet : symbole ISO utilisé.");
            return false;
        }
        try
        {
            // A family symbol has to be active before Revit will place an instance of it.
            if (!fs.IsActive) fs.Activate();
            FamilyInstance fi = _doc.Create.NewFamilyInstance(P(s.Position), fs, _vue);
            Tourner(fi.Id, s.Position, s.Angle);
            Marquer(fi.Id, s);
            return true;
        }
        catch (Exception ex)
        {
            Alertes.Add("Symbole « " + source + " » non placé (" + ex.Message + ") : symbole ISO utilisé.");
            return false;
        }
    }

    public static string NomFamille(FamilySymbol t) => t.FamilyName + " : " + t.Name;

    /// <summary>Composants de détail et annotations génériques du projet, triés par nom.</summary>
    public static List<FamilySymbol> SymbolesProjet(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(t => t.Category != null
                        && (Compat.Bic(t.Category) == BuiltInCategory.OST_GenericAnnotation
                            || Compat.Bic(t.Category) == BuiltInCategory.OST_DetailComponents))
            .OrderBy(NomFamille)
            .ToList();

    private void Tourner(ElementId id, V2 centre, double angle)
    {
        // Angles under 1e-9 rad are treated as zero, and no rotation is done.
        if (Math.Abs(angle) < 1e-9) return;
        XYZ o = P(centre);
        ElementTransformUtils.RotateElement(_doc, id, Line.CreateBound(o, o + XYZ.BasisZ), angle);
    }

    // Inscrit l'identifiant du composant source dans les commentaires de l'élément.
    private void Marquer(ElementId id, Symbole s)
    {
        // A ComposantId of 0 means there is no source component, so nothing is written. Otherwise
        // the comment becomes "ISO:<id>".
        if (s.ComposantId == 0) return;
        Parameter p = _doc.GetElement(id)?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        if (p != null && !p.IsReadOnly) p.Set("ISO:" + s.ComposantId);
    }

    private void PlacerTexte(Texte t)
    {
        double taille = t.Taille > 0 ? t.Taille : _r.TailleTexte;
        TextNoteOptions opts = new(TypeTexte(taille, t.Cadre, t.Rouge, t.Gras, t.Bleu).Id)
        {
            HorizontalAlignment = t.Alignement == Alignement.Centre ? HorizontalTextAlignment.Center : HorizontalTextAlignment.Left,
            VerticalAlignment = t.Alignement == Alignement.Gauche ? VerticalTextAlignment.Bottom : VerticalTextAlignment.Middle,
            Rotation = t.Angle,
            KeepRotatedTextReadable = true,
        };
        try
        {
            TextNote tn = TextNote.Create(_doc, _vue.Id, P(t.Position), t.Contenu.Replace("\n", "\r"), opts);
            Grouper(t.Groupe, tn.Id);
        }
        catch (Exception ex)
        {
            Alertes.Add("Texte « " + t.Contenu + " » non placé : " + ex.Message);
        }
    }

    /// <summary>Cote linéaire native entre les extrémités de deux traits ; à défaut, trait et
    /// texte rouges. Faux quand le repli a été utilisé.</summary>
    private bool PlacerCote(Cote c, DetailCurve[] courbes)
    {
        try
        {
            // A negative index means there is no trait. A null slot means the trait was too short
            // to draw. Either way, the fallback is used.
            DetailCurve ca = c.TraitA >= 0 ? courbes[c.TraitA] : null;
            DetailCurve cb = c.TraitB >= 0 ? courbes[c.TraitB] : null;
            if (ca != null && cb != null)
            {
                ReferenceArray refs = new();
                refs.Append(ca.GeometryCurve.GetEndPointReference(c.FinA));
                refs.Append(cb.GeometryCurve.GetEndPointReference(c.FinB));
                // The dimension line is the measured segment shifted by Decalage.
                Line ligne = Line.CreateBound(P(c.A + c.Decalage), P(c.B + c.Decalage));
                Dimension dim = _doc.Create.NewDimension(_vue, ligne, refs);
                if (dim != null)
                {
                    Rougir(dim, c.Valeur);
                    return true;
                }
            }
        }
        catch { }

        V2 a = c.A + c.Decalage, b = c.B + c.Decalage;
        if (P(a).DistanceTo(P(b)) > _doc.Application.ShortCurveTolerance)
            _doc.Create.NewDetailCurve(_vue, Line.CreateBound(P(a), P(b))).LineStyle = Style("ISO - Cote (rouge)", 1, CouleurCotes);
        // The label goes at the midpoint, pushed 1.6 paper units further along the offset
        // direction. AngleLisible keeps it readable.
        PlacerTexte(new Texte((a + b) * 0.5 + c.Decalage.Unitaire * 1.6, c.Valeur, Maths.AngleLisible((b - a).Angle)) { Rouge = true });
        return false;
    }

    /// <summary>Cote angulaire native entre deux traits ; à défaut, texte rouge au milieu de
    /// l'arc. Faux quand le repli a été utilisé.</summary>
    private bool PlacerCoteAngle(CoteAngle c, DetailCurve[] courbes)
    {
        double a0 = c.Dir1.Angle, da = c.Dir2.Angle - a0;
        while (da <= -Math.PI) da += 2 * Math.PI;
        while (da > Math.PI) da -= 2 * Math.PI;
        try
        {
            DetailCurve c1 = c.Trait1 >= 0 ? courbes[c.Trait1] : null;
            DetailCurve c2 = c.Trait2 >= 0 ? courbes[c.Trait2] : null;
            // A non-ISO angular type is preferred as the source, so the red type is not derived
            // from an earlier red one. If none exists, any angular type is used.
            DimensionType source = new FilteredElementCollector(_doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                    .FirstOrDefault(x => x.StyleType == DimensionStyleType.Angular && !x.Name.StartsWith("ISO"))
                ?? new FilteredElementCollector(_doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                    .FirstOrDefault(x => x.StyleType == DimensionStyleType.Angular);
            DimensionType rouge = TypeCoteRouge(source);
            // A near-zero angle (0.001 rad or less) has no usable arc, so it falls back to text.
            if (c1 != null && c2 != null && rouge != null && Math.Abs(da) > 0.001)
            {
                // The arc always runs counter-clockwise from the smaller angle. a0 = 30° and da =
                // -40° give an arc from -10° to 30°.
                double debut = da > 0 ? a0 : a0 + da;
                double fin = da > 0 ? a0 + da : a0;
                Arc arc = Arc.Create(P(c.Centre), c.Rayon * _k, debut, fin, XYZ.BasisX, XYZ.BasisY);
                List<Reference> refs = new()
                {
                    c1.GeometryCurve.Reference ?? new Reference(c1),
                    c2.GeometryCurve.Reference ?? new Reference(c2),
                };
                AngularDimension dim = AngularDimension.Create(_doc, _vue, arc, refs, rouge);
                if (dim != null)
                {
                    dim.ValueOverride = c.Valeur;
                    return true;
                }
            }
        }
        catch { }

        V2 position = c.Centre + V2.Polaire(a0 + da / 2, c.Rayon + 2.2);
        PlacerTexte(new Texte(position, c.Valeur, 0) { Rouge = true });
        return false;
    }
}
