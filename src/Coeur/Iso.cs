namespace IsoTuyauterie.Coeur;

/// <summary>Orientations de l'iso et contrôle de ses croisements.</summary>
public static class Iso
{
    /// <summary>
    /// Côté d'où l'on regarde le modèle (X = Est, Y = Nord) pour chaque quadrant q. Le dessin
    /// tourne le modèle de q·π/2 puis le projette en ((x − y)·cos30, (x + y)/2 + z), vu du
    /// Sud-Ouest : l'œil tourne donc de −q·π/2 avec le quadrant.
    /// </summary>
    public static readonly string[] Orientations = { "Sud-Ouest", "Nord-Ouest", "Nord-Est", "Sud-Est" };

    /// <summary>
    /// Nombre de paires d'arêtes sans nœud commun dont les segments 2D se croisent franchement.
    /// </summary>
    public static int Croisements(IEnumerable<Arete> aretes, Func<Noeud, V2> position)
    {
        var s = aretes.Select(a => (a, p: position(a.A), q: position(a.B))).ToList();
        int n = 0;
        for (int i = 0; i < s.Count; i++)
            for (int j = i + 1; j < s.Count; j++)
            {
                Arete a = s[i].a, b = s[j].a;
                if (a.A == b.A || a.A == b.B || a.B == b.A || a.B == b.B) continue;
                if (Croisent(s[i].p, s[i].q, s[j].p, s[j].q)) n++;
            }
        return n;
    }

    /// <summary>Les segments ab et cd se coupent en un point intérieur à chacun.</summary>
    private static bool Croisent(V2 a, V2 b, V2 c, V2 d)
    {
        double eps = 1e-9 * (b - a).Longueur * (d - c).Longueur;
        int Cote(V2 o, V2 p, V2 q)
        {
            double x = (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
            return x > eps ? 1 : x < -eps ? -1 : 0;
        }
        return Cote(a, b, c) * Cote(a, b, d) < 0 && Cote(c, d, a) * Cote(c, d, b) < 0;
    }
}
