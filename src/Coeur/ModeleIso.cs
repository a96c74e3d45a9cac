namespace IsoTuyauterie.Coeur;

/// <summary>Un point du modèle. Index 0 = départ. Repère local : X = Longueur, Y = Hauteur, Z = Profondeur.</summary>
public class Noeud
{
    public int Index;
    public Nature Nature;
    public Composant? Composant;
    public V3 PointModele;        // position 3D de la pièce
    /// <summary>Position polaire (Longueur, Hauteur, Profondeur) — voir les constantes dans <see cref="V3"/>.</summary>
    public V3 Point;
    public bool Suite;
    public long? SuiteVers;
    public double AngleCoude;
    public double DiametreMax;
    public double DiametreMin;
    public bool Excentrique;      // coude d'angle différent de 90°
    public int Repere;            // marque sur plan (n° réducteur / bretelle)
    public readonly List<Arete> Aretes = new();

    public override string ToString() => $"N{Index} {Nature} {Point}";
}

/// <summary>Un tronçon de tube entre deux noeuds.</summary>
public class Arete
{
    public int Index;
    /// <summary>
    /// A must be the end nearer the departure: Delta, Pente and AngleVertical are all read from A
    /// to B, so swapping the ends flips their signs.
    /// </summary>
    public Noeud A = null!;       // proche du départ
    public Noeud B = null!;
    public double Diametre;
    public V3 Delta;              // Point.B - Point.A
    public Genre Genre;
    public double Longueur;       // distance 3D
    public double Horizontale;    // projection dans le plan horizontal
    public double Pente;          // signée : >0 = monte de A vers B
    public double AngleVertical;  // signé au départ A : + = monte, - = descend
    public double AnglePlan;      // signé, positif à droite selon la convention normale-facteur
    public V3 AxePlan;            // direction utilisée pour calculer AnglePlan
    /// <summary>
    /// -1 means the edge belongs to no parallel group; otherwise it is the Index of a Noeud, not an
    /// Arete.
    /// </summary>
    public int Alignement = -1;   // index du noeud d'alignement du groupe parallèle
    public readonly List<Composant> Tubes = new();

    /// <summary>
    /// Returns B for any node other than A, including a node that is not on this edge at all.
    /// </summary>
    public Noeud Autre(Noeud n) => n == A ? B : A;

    public override string ToString() => $"A{Index} N{A.Index}→N{B.Index} {Genre} L={Longueur:0}";
}

public class Soudure
{
    public V3 Position;
    public Composant? A;
    public Composant? B;
    public int Numero;
}
