namespace IsoTuyauterie.Coeur;

/// <summary>Petits calculs communs à l'analyse et au dessin.</summary>
public static class Maths
{
    /// <summary>La valeur ramenée dans [min, max].</summary>
    public static double Borner(double v, double min, double max) => v < min ? min : v > max ? max : v;

    /// <summary>
    /// Le point le plus proche de toutes les droites (moindres carrés) : solution de
    /// Σ(I − d dᵀ) p = Σ(I − d dᵀ) a, d unitaire. Null quand les droites sont parallèles.
    /// </summary>
    public static V3? IntersectionDroites((V3 point, V3 direction)[] droites)
    {
        // Lignes de la matrice (symétrique) et second membre.
        V3 l0 = V3.Zero, l1 = V3.Zero, l2 = V3.Zero, b = V3.Zero;
        foreach (var (a, direction) in droites)
        {
            V3 d = direction.Unitaire;
            V3 m0 = V3.AxeX - d * d.X, m1 = V3.AxeY - d * d.Y, m2 = V3.AxeZ - d * d.Z;
            l0 += m0; l1 += m1; l2 += m2;
            b += new V3(m0.Dot(a), m1.Dot(a), m2.Dot(a));
        }
        // Inverse par les cofacteurs : ses colonnes sont l1×l2, l2×l0, l0×l1, sur le déterminant.
        V3 c0 = Vectoriel(l1, l2), c1 = Vectoriel(l2, l0), c2 = Vectoriel(l0, l1);
        double det = l0.Dot(c0);
        double echelle = Math.Max(1, droites.Length);
        if (Math.Abs(det) < 1e-9 * echelle * echelle * echelle) return null;
        return (c0 * b.X + c1 * b.Y + c2 * b.Z) / det;
    }

    /// <summary>Produit vectoriel a × b.</summary>
    public static V3 Vectoriel(V3 a, V3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>
    /// L'angle (radians) de la même droite ramené dans ]−π/2, π/2] : un texte posé dessus se lit
    /// de gauche à droite.
    /// </summary>
    public static double AngleLisible(double angle) =>
        angle - Math.PI * Math.Ceiling((angle - Math.PI / 2) / Math.PI);
}
