namespace IsoTuyauterie.Coeur;

public static class Tableaux
{
    /// <summary>Largeur totale d'un tableau.</summary>
    public const double Largeur = 120;

    /// <summary>
    /// Dessine un tableau (nomenclature ou débit). L'origine est le coin HAUT-GAUCHE.
    /// Renvoie l'ordonnée basse du tableau, pour empiler les suivants sous lui.
    /// </summary>
    public static double Dessiner(Dessin d, V2 coin, string titre,
                                  IList<Colonne> cols, IList<string[]> lignes, double taille)
    {
        // Read the count before adding, so g is the index of this table's group, which tags every
        // trait and text.
        int g = d.Groupes.Count;
        d.Groupes.Add(titre);
        // For example, taille 2.5 gives rows 6 high.
        double h = taille * 2.4;                    // hauteur d'une ligne
        double larg = cols.Sum(c => c.Largeur);

        double x0 = coin.X, x1 = coin.X + larg, y0 = coin.Y;
        // With no data rows, the title and header rows are still drawn.
        int nl = lignes.Count + 2;                  // titre tableau + entêtes + lignes
        // Y decreases downward, so the table grows below the corner.
        double y1 = y0 - nl * h;

        // Cadre et séparations, en traits fins.
        void T(double xa, double ya, double xb, double yb) =>
            d.Traits.Add(new Trait(new V2(xa, ya), new V2(xb, yb), StyleTrait.Fin) { Groupe = g });

        T(x0, y0, x1, y0); T(x0, y1, x1, y1); T(x0, y0, x0, y1); T(x1, y0, x1, y1);
        for (int l = 1; l < nl; l++) T(x0, y0 - l * h, x1, y0 - l * h);
        double x = x0;
        // The last column is skipped because the right border closes it. Dividers start one row
        // down, so the title row stays undivided.
        foreach (var c in cols.Take(cols.Count - 1))
        {
            x += c.Largeur;
            T(x, y0 - h, x, y1);
        }

        // Titre du tableau
        void Tx(double tx, double ty, string t, bool gras = false, bool droite = false,
                bool centre = false)
            => d.Textes.Add(new Texte(new V2(tx, ty), t, 0)
            {
                Alignement = centre ? Alignement.Centre : Alignement.GaucheMilieu,
                Gras = gras, Taille = taille, Groupe = g
            });

        Tx((x0 + x1) / 2, y0 - h / 2, titre, gras: true, centre: true);

        // Entêtes de colonnes
        x = x0;
        foreach (var c in cols)
        {
            Tx(x + c.Largeur / 2, y0 - 1.5 * h, c.Titre, gras: true, centre: true);
            x += c.Largeur;
        }

        // Lignes de données
        for (int l = 0; l < lignes.Count; l++)
        {
            x = x0;
            // Skip the title and header rows, then take the middle of the row: (l + 2.5) × h.
            double y = y0 - (l + 2.5) * h;
            for (int c = 0; c < cols.Count; c++)
            {
                var col = cols[c];
                // Missing or null cells print empty, and cells beyond the column count are
                // ignored.
                string t = c < lignes[l].Length ? lignes[l][c] ?? "" : "";
                // On coupe si le texte dépasse, pour ne pas déborder sur la colonne voisine.
                t = Couper(t, col.Largeur - 3, taille);
                if (col.Droite) Tx(x + col.Largeur / 2, y, t, centre: true);
                else            Tx(x + 1.5, y, t);
                x += col.Largeur;
            }
        }
        return y1;
    }

    /// <summary>Coupe un texte pour tenir dans une largeur (en caractères approx.).</summary>
    public static string Couper(string t, double largeur, double taille)
    {
        // This keeps at least 3 characters. For example, width 68 at size 2.5 gives 68 / 1.375, so
        // 49 characters; longer text keeps 48 plus the ellipsis.
        int max = Math.Max(3, (int)(largeur / (taille * 0.55)));
        return t.Length <= max ? t : t.Substring(0, max - 1) + "…";
    }

    /// <summary>
    /// Dessine la nomenclature et le débit sous le plan, en partant d'une origine.
    /// </summary>
    public static double NomenclatureEtDebit(Dessin d, V2 coin, double taille)
    {
        double y = coin.Y;

        if (d.Nomenclature.Count > 0)
        {
            // The widths add up to 120, which is Largeur; the same holds for the debit columns.
            var cols = new[]
            {
                new Colonne("Rep.", 11, droite: true),
                new Colonne("Qté", 10, droite: true),
                new Colonne("Désignation", 71),
                new Colonne("Taille", 28),
            };
            var lignes = d.Nomenclature.Select(l => new[]
                { l.RepereTexte ?? l.Repere.ToString(), l.Quantite.ToString(),
                  $"{l.Nature} — {l.Designation}", l.Taille }).ToList();
            // Leave a gap of 3 × taille so the debit table stacks below this one.
            y = Dessiner(d, new V2(coin.X, y), "NOMENCLATURE", cols, lignes, taille) - taille * 3;
        }

        if (d.Debit.Count > 0)
        {
            var cols = new[]
            {
                new Colonne("Rep.", 11, droite: true),
                new Colonne("DN", 18, droite: true),
                new Colonne("Longueur (mm)", 27, droite: true),
                new Colonne("Désignation", 64),
            };
            var lignes = d.Debit.Select(l => new[]
                { l.Repere, l.DN, Dessinateur.Mm(l.Longueur), l.Designation }).ToList();

            // Récapitulatif par DN en bas du tableau.
            foreach (var gr in d.Debit.GroupBy(l => l.DN))
                lignes.Add(new[] { "", gr.Key, Dessinateur.Mm(gr.Sum(l => l.Longueur)), "Total " + gr.Key });

            y = Dessiner(d, new V2(coin.X, y), "DÉBIT DES TUBES", cols, lignes, taille) - taille * 3;
        }
        return y;
    }

    public class Colonne
    {
        public string Titre;
        public double Largeur;
        /// <summary>Chiffres alignés à droite.</summary>
        public bool Droite;
        public Colonne(string titre, double largeur, bool droite = false)
        { Titre = titre; Largeur = largeur; Droite = droite; }
    }
}
