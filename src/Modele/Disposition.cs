using IsoTuyauterie.Coeur;

namespace IsoTuyauterie.Modele;

/// <summary>
/// Place les textes du dessin à l'écart des traits, des cotes et les uns des autres.
/// </summary>
public static class Disposition
{
    /// <summary>Nombre d'anneaux de places essayées autour d'un texte.</summary>
    private const int Anneaux = 12;

    /// <summary>Nombre de places essayées sur un anneau.</summary>
    private const int ParAnneau = 16;

    /// <summary>
    /// Déplace chaque texte vers la place libre la plus proche : hors des segments d'ancrage (à
    /// leur marge près), des valeurs de cote (obstacles fixes) et des textes déjà placés. Faute
    /// de place libre, le texte reste où il était.
    /// </summary>
    public static void Placer(IList<Texte> textes, IEnumerable<(V2 a, V2 b, double marge)> ancres,
                              double taille, IEnumerable<Texte> cotes)
    {
        var segments = ancres.ToList();
        // Dimension values are fixed obstacles with no margin. Each placed text is added at the
        // end of the loop, so earlier texts in the list take the free places first.
        var poses = cotes.Select(c => Boite(c, c.Position, taille, 0)).ToList();
        // Rings are half a text height apart, so the search reaches 6 × taille. For example,
        // taille 2.5 gives a step of 1.25, a 15 radius and 0.375 between texts.
        double pas = taille * 0.5, ecart = taille * 0.15;
        foreach (Texte t in textes)
        {
            V2 depart = t.Position;
            bool Libre(V2 p) =>
                segments.All(s => !Chevauchent(Boite(t, p, taille, s.marge), [s.a, s.b]))
                && poses.All(b => !Chevauchent(Boite(t, p, taille, ecart), b));
            // There are 1 + 12 × 16 = 193 candidates, tried nearest ring first. The first free one
            // wins.
            V2? place = Places(pas).Select(d => (V2?)(depart + d)).FirstOrDefault(p => Libre(p.Value));
            // With no free place the text stays at its start, and it still blocks the texts that
            // follow.
            t.Position = place ?? depart;
            poses.Add(Boite(t, t.Position, taille, 0));
        }
    }

    /// <summary>La place d'origine, puis des anneaux de rayon croissant.</summary>
    private static IEnumerable<V2> Places(double pas)
    {
        yield return V2.Zero;
        for (int k = 1; k <= Anneaux; k++)
            for (int i = 0; i < ParAnneau; i++)
                yield return V2.Polaire(2 * Math.PI * i / ParAnneau, k * pas);
    }

    /// <summary>
    /// Les 4 coins du cadre d'un texte posé en p, élargi de la marge : largeur d'après le nombre
    /// de caractères, hauteur d'après le nombre de lignes, ancré selon l'alignement, tourné de son angle.
    /// </summary>
    private static V2[] Boite(Texte t, V2 p, double taille, double marge)
    {
        double h = t.Taille > 0 ? t.Taille : taille;
        string[] lignes = (t.Contenu ?? "").Split('\n');
        // Width is estimated at 0.6 h per character of the longest line. "DN50" at h = 2.5 gives 6
        // × 2.5. Null or empty content is one empty line: zero width, height h.
        double l = lignes.Max(x => x.Length) * h * 0.6, ht = lignes.Length * h;
        // Coin bas-gauche dans le repère du texte : Gauche = bas-gauche, GaucheMilieu = milieu gauche.
        double x0 = (t.Alignement == Alignement.Centre ? -l / 2 : 0) - marge;
        // Only Gauche is anchored on its bottom edge; every other alignment is centred vertically.
        double y0 = (t.Alignement == Alignement.Gauche ? 0 : -ht / 2) - marge;
        double x1 = x0 + l + 2 * marge, y1 = y0 + ht + 2 * marge;
        V2 u = V2.Polaire(t.Angle), v = u.Normale;
        V2 P(double x, double y) => p + u * x + v * y;
        return [P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1)];
    }

    /// <summary>Deux polygones convexes (un segment en est un) se recouvrent : aucun axe ne les sépare.</summary>
    private static bool Chevauchent(V2[] p, V2[] q)
    {
        foreach (V2[] poly in new[] { p, q })
            for (int i = 0; i < poly.Length; i++)
            {
                // Separating-axis test on the edge normals of both shapes. A zero-length edge has
                // no direction and is skipped.
                V2 n = (poly[(i + 1) % poly.Length] - poly[i]).Normale;
                if (n.Longueur < 1e-12) continue;
                double pmin = p.Min(x => x.Dot(n)), pmax = p.Max(x => x.Dot(n));
                double qmin = q.Min(x => x.Dot(n)), qmax = q.Max(x => x.Dot(n));
                // Touching along an axis counts as separated, so boxes that only share an edge do
                // not overlap.
                if (pmax <= qmin || qmax <= pmin) return false;
            }
        return true;
    }
}
