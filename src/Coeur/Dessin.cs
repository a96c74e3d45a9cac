namespace IsoTuyauterie.Coeur;

// Le livrable pur d'une construction iso : géométrie, cotations, symboles, annotations,
// métré. Aucun mot de l'API Revit.

/// <summary>
/// Le résultat d'une construction : tout le dessin, rien que le dessin.
/// </summary>
public class Dessin
{
    /// <summary>Titre du dessin, aussi le titre du cartouche.</summary>
    public string Titre = "";

    /// <summary>Dessin destiné à la présentation.</summary>
    public bool Presentation;

    /// <summary>Nombre de croisements du dessin.</summary>
    public int Croisements;

    /// <summary>Nombre de soudures du dessin.</summary>
    public int NombreSoudures;

    /// <summary>Les segments du réseau (plans X/Y/Z).</summary>
    public readonly List<Trait> Traits = [];

    /// <summary>Les textes posés sur le dessin.</summary>
    public readonly List<Texte> Textes = [];

    /// <summary>Les cotes longueur ; le trait A-B est le segment COTÉ, le
    /// Décalage l'écarte pour la lecture.</summary>
    public readonly List<Cote> Cotes = [];

    /// <summary>Les cotes d'angle.</summary>
    public readonly List<CoteAngle> CotesAngle = [];

    /// <summary>L'étiquette de chaque point dans l'ordre d'exécution (groupes homologues).</summary>
    public readonly List<string> Groupes = [""];

    /// <summary>Les symboles plans du schéma.</summary>
    public readonly List<Symbole> Symboles = [];

    /// <summary>Les alertes - le dessin ne ment jamais.</summary>
    public readonly List<string> Alertes = [];

    /// <summary>
    /// La nomenclature d'expédition.
    /// </summary>
    public readonly List<LigneNomenclature> Nomenclature = [];

    /// <summary>
    /// Le débit : un tuyau par ligne, avec sa longueur.
    /// </summary>
    public readonly List<LigneDebit> Debit = [];

    /// <summary>
    /// L'axe de chaque tronçon, en XYZ.
    /// </summary>
    public readonly List<(V3 De, V3 Vers)> SegmentsAxe = [];

    /// <summary>
    /// L'étendue du dessin en local (min, max) pour centrer le svg. Les cotes et les
    /// symboles y participent : sans ça ils débordent du cadre.
    /// </summary>
    public (V2 Min, V2 Max) Etendue()
    {
        // Min starts at MaxValue and max at MinValue (the most negative double), so the first
        // point visited sets both bounds. Only the emptiness test at the return relies on these
        // starting values surviving.
        double x0 = double.MaxValue, y0 = double.MaxValue,
               x1 = double.MinValue, y1 = double.MinValue;
        // The local function widens the four captured bounds in place, so every collection below
        // feeds the same box whatever order they are visited in.
        void P(V2 p) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
            x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
        // Both ends of every segment count, so the whole network lies inside the box.
        foreach (var t in Traits) { P(t.A); P(t.B); }
        // Only the anchor point of each symbol counts, not the size of its drawing.
        foreach (var s in Symboles) P(s.Position);
        // Cotes count at their offset position, where the dimension line sits, not at the measured
        // points. Example: A = (0, 0) with Decalage = (0, -5) adds (0, -5), pushing the minimum Y
        // down by 5.
        foreach (var c in Cotes) { P(c.A + c.Decalage); P(c.B + c.Decalage); }
        // Only the anchor of a text counts; its length, size and alignment do not widen the box.
        foreach (var tx in Textes) P(tx.Position);
        // Only the vertex of an angle dimension counts; Rayon is not added, so the arc itself does
        // not widen the box.
        foreach (var ca in CotesAngle) P(ca.Centre);
        // With no element at all nothing was widened, so x0 still exceeds x1; the drawing then
        // gets a zero box at the origin instead of an inverted one running from MaxValue to
        // MinValue. A single point gives Min equal to Max, a box of zero size.
        return x0 > x1 ? (V2.Zero, V2.Zero) : (new(x0, y0), new(x1, y1));
    }
}

/// <summary>
/// Un segment tracé : deux extrémités en 2D local + style.
/// </summary>
public class Trait(V2 a, V2 b, StyleTrait s)
{
    /// <summary>Extrémité de départ du segment (2D local).</summary>
    public V2 A = a;
    /// <summary>Extrémité d'arrivée du segment (2D local).</summary>
    public V2 B = b;
    /// <summary>Style du segment.</summary>
    public StyleTrait Style = s;

    /// <summary>Le groupe du point du schéma dont ce segment part.</summary>
    public int Groupe;
}

/// <summary>
/// Un libellé posé sur le dessin.
/// </summary>
public class Texte(V2 p, string t, double angle = 0)
{
    /// <summary>Position du texte en 2D local (ancrée selon Alignement).</summary>
    public V2 Position = p;
    /// <summary>Le texte affiché.</summary>
    public string Contenu = t;
    /// <summary>Angle de rotation en radians (0 = horizontal, π/2 = vertical).</summary>
    public double Angle = angle;
    /// <summary>Texte encadré.</summary>
    public bool Cadre;
    /// <summary>Taille de police locale (mm) ; 0 = défaut du renderer.</summary>
    public double Taille;
    /// <summary>Texte en rouge.</summary>
    public bool Rouge;
    /// <summary>Texte en bleu.</summary>
    public bool Bleu;
    /// <summary>Texte de renvoi.</summary>
    public bool Renvoi;
    /// <summary>Texte en gras.</summary>
    public bool Gras;
    /// <summary>Le groupe auquel le texte se rattache.</summary>
    public int Groupe;
    /// <summary>Comment le texte se pose par rapport à sa position.</summary>
    public Alignement Alignement = Alignement.Centre;
}

/// <summary>
/// Une cote de longueur.
/// </summary>
public class Cote(V2 a, V2 b, V2 decalage, string valeur)
{
    /// <summary>Point de départ du segment mesuré (2D local).</summary>
    public V2 A = a;
    /// <summary>Point d'arrivée du segment mesuré (2D local).</summary>
    public V2 B = b;
    /// <summary>Écart par rapport au tracé pour ne pas chevaucher les autres cotes (2D local).</summary>
    public V2 Decalage = decalage;
    /// <summary>Valeur de longueur affichée sur la cote.</summary>
    public string Valeur = valeur;
    /// <summary>Marque de fin de chaque extrémité.</summary>
    public int FinA, FinB;
    /// <summary>Le point MESURÉ de chaque extrémité, en XYZ ; null = celui du segment.</summary>
    public V3? PointA, PointB;
    /// <summary>Le tronçon que chaque extrémité borne ; -1 = aucun.</summary>
    public int TraitA = -1, TraitB = -1;
    /// <summary>Le nœud du réseau de chaque extrémité ; -1 = aucun.</summary>
    public int NoeudA = -1, NoeudB = -1;
}

/// <summary>
/// Une cote d'angle : un secteur entre deux directions issues d'un sommet.
/// </summary>
public class CoteAngle
{
    /// <summary>Sommet de l'angle en 2D local du plan.</summary>
    public V2 Centre;
    /// <summary>Les directions des côtés de l'angle depuis le sommet (2D local).</summary>
    public V2 Dir1, Dir2;
    /// <summary>Rayon du secteur.</summary>
    public double Rayon;
    /// <summary>Texte du secteur.</summary>
    public string Valeur;

    /// <summary>Les segments dont l'angle est mesuré (-1 = non résolu).</summary>
    public int Trait1 = -1, Trait2 = -1;
}

/// <summary>
/// Un symbole de raccord posé sur le dessin.
/// </summary>
public class Symbole(string nom, V2 p, double angle, long id = 0)
{
    /// <summary>Nom du symbole.</summary>
    public string Nom = nom;
    /// <summary>Position du symbole en 2D local.</summary>
    public V2 Position = p;
    /// <summary>Angle d'alignement en radians.</summary>
    public double Angle = angle;
    /// <summary>Id du composant représenté.</summary>
    public long ComposantId = id;

    /// <summary>La désignation de l'accessoire.</summary>
    public string Designation = "";
}

/// <summary>
/// Une ligne de nomenclature : REPÈRE · NATURE · DÉSIGNATION · TAILLE · QTÉ.
/// Regroupe les articles identiques : Quantite compte les exemplaires.
/// </summary>
public class LigneNomenclature
{
    /// <summary>Numéro de repère.</summary>
    public int Repere;
    /// <summary>Repère formaté pour l'affichage.</summary>
    public string? RepereTexte;
    /// <summary>Nature de l'article.</summary>
    public string Nature;
    /// <summary>Désignation de l'article.</summary>
    public string Designation;
    /// <summary>Taille de l'article.</summary>
    public string Taille;
    /// <summary>Nombre total d'exemplaires.</summary>
    public int Quantite;
    /// <summary>Les ids des éléments regroupés sur cette ligne.</summary>
    public readonly List<long> Ids = [];
}

/// <summary>Une ligne de débit d'un tuyau : longueur + repère + diamètre + id (sélection).</summary>
public class LigneDebit
{
    /// <summary>Repère du tuyau.</summary>
    public string Repere;
    /// <summary>Diamètre nominal.</summary>
    public string DN;
    /// <summary>Désignation du tuyau.</summary>
    public string Designation;
    /// <summary>Longueur du tuyau en mm.</summary>
    public double Longueur;
    /// <summary>Id de l'élément (pour sélection).</summary>
    public long Id;
}

/// <summary>
/// Ce que le dessin habille.
/// </summary>
public class OptionsDessin
{
    /// <summary>Rendu de présentation.</summary>
    public bool Presentation;
    /// <summary>Le cartouche d'isométrie.</summary>
    public bool Cartouche = true;
    /// <summary>Nomenclature et cartouche rendus en tableaux.</summary>
    public bool Tableaux = true;
    /// <summary>
    /// La projection de l'espace vers le plan du dessin, fournie par l'appelant.
    /// </summary>
    public Func<V3, V2>? Projection;
    /// <summary>
    /// Renvoi d'un id d'élément vers un texte, fourni par l'appelant.
    /// </summary>
    public Func<long, string>? Renvoi;
}
