/*
 * Tests the part of the code that runs without Revit, using networks built in memory. Helpers
 * build components whose connectors are linked the way Extraction links them. Analyse.Construire
 * classifies the parts and splits the tubes into edges. Dessinateur.Dessiner turns that analysis
 * into a bill of materials, a cut list, dimensions and texts, and Fiches.Calculer maps each
 * component id to its sheet row. Other tests cover classification rules, the licence decision,
 * loading settings, the network signature and text placement. The settings test writes the shared
 * settings file, so it cleans up after itself.
 */
using IsoTuyauterie.Coeur;
using IsoTuyauterie.Modele;
using Xunit;

namespace IsoTuyauterie.Tests;

/// <summary>Le cœur sans Revit : analyse, dessin schématique, fiches, réglages, licence.</summary>
public class CoeurTests
{
    /// <summary>
    /// Short constructor for a point; z defaults to 0 so plan points only need x and y.
    /// </summary>
    private static V3 V(double x, double y, double z = 0) => new(x, y, z);

    /// <summary>
    /// Connector helper: the direction is normalised through Unitaire, so callers can pass any
    /// non-zero vector such as V(-1, 0); the diameter defaults to 100.
    /// </summary>
    private static Connecteur K(int i, V3 p, V3 d, double dia = 100) =>
        new() { Index = i, Position = p, Direction = d.Unitaire, Diametre = dia };

    /// <summary>
    /// Every part gets the same type, size, material, schedule and thickness. The Fiches test reads
    /// these back, for example the thickness 6.02 shown as "6,02 mm".
    /// </summary>
    private static Composant Piece(long id, string categorie, string typePiece, string famille, params Connecteur[] k)
    {
        var c = new Composant { Id = id, Categorie = categorie, TypePiece = typePiece, Famille = famille,
            Type = "Standard", Taille = "100", DiametreNominal = 100, Materiau = "P235GH", Schedule = "40", Epaisseur = 6.02 };
        c.Connecteurs.AddRange(k);
        return c;
    }

    /// <summary>
    /// A tube's connectors point outward: connector 0 sits at a and faces a − b, connector 1 sits
    /// at b and faces b − a. dn replaces the nominal diameter of 100 that Piece sets.
    /// </summary>
    private static Composant Tube(long id, V3 a, V3 b, double dn = 100)
    {
        var t = Piece(id, "Tube", "", "Tube acier", K(0, a, a - b, dn), K(1, b, b - a, dn));
        t.DiametreNominal = dn;
        return t;
    }

    /// <summary>
    /// Tube, coude, tube, té ; sur le fil du té : tube, réduction 100×50, tube ; sur sa branche :
    /// tube, deux brides, vanne, tube en pente de 5 %. Branché comme l'Extraction le donne.
    /// </summary>
    private static Reseau Exemple()
    {
        // Ids 1–6 are tubes and 10–15 are fittings and the valve. Neighbouring parts share exact
        // end points, so the 0.1 tolerance below pairs them. Tube 6 drops 40 in z over 700 in x,
        // which gives the slope checked in the drawing test.
        var cs = new List<Composant>
        {
            Tube(1, V(0, 0), V(1000, 0)),
            Piece(10, "Raccord", "Elbow", "Coude 90", K(0, V(1000, 0), V(-1, 0)), K(1, V(1100, 100), V(0, 1))),
            Tube(2, V(1100, 100), V(1100, 900)),
            Piece(11, "Raccord", "Tee", "Té égal", K(0, V(1100, 900), V(0, -1)), K(1, V(1100, 1100), V(0, 1)), K(2, V(1200, 1000), V(1, 0))),
            Tube(3, V(1100, 1100), V(1100, 1700)),
            Piece(12, "Raccord", "Transition", "Réduction", K(0, V(1100, 1700), V(0, -1)), K(1, V(1100, 1800), V(0, 1), 50)),
            Tube(5, V(1100, 1800), V(1100, 2300), 50),
            Tube(4, V(1200, 1000), V(1600, 1000)),
            Piece(13, "Raccord", "PipeFlange", "Bride WN", K(0, V(1600, 1000), V(-1, 0)), K(1, V(1620, 1000), V(1, 0))),
            Piece(14, "Raccord", "PipeFlange", "Bride WN", K(0, V(1620, 1000), V(-1, 0)), K(1, V(1640, 1000), V(1, 0))),
            Piece(15, "Accessoire", "ValveNormal", "Vanne à opercule", K(0, V(1640, 1000), V(-1, 0)), K(1, V(1840, 1000), V(1, 0))),
            Tube(6, V(1840, 1000), V(2540, 1000, -40)),
        };
        // Les connecteurs qui se touchent sont branchés l'un sur l'autre.
        foreach (var a in cs) foreach (var ka in a.Connecteurs)
            foreach (var b in cs) foreach (var kb in b.Connecteurs)
                if (a != b && (ka.Position - kb.Position).Longueur < 0.1)
                { ka.VersComposant = b.Id; ka.VersConnecteur = kb.Index; }
        // Every pair is visited in both orders, so each joint is linked from both sides. A
        // connector with no neighbour within 0.1 keeps VersComposant null and becomes a free end.
        return new Reseau { Nom = "L1", Composants = cs };
    }

    /// <summary>
    /// Tableaux is off, so the drawing carries only the schematic content these tests inspect.
    /// </summary>
    private static (Analyse, Dessin) Dessiner()
    {
        var analyse = Analyse.Construire(Exemple(), new Reglages());
        return (analyse, Dessinateur.Dessiner(analyse, new OptionsDessin { Tableaux = false }));
    }

    [Fact]
    public void Le_dessin_schematique_donne_nomenclature_debit_cotes_et_pente()
    {
        var (_, d) = Dessiner();

        // Nomenclature : une ligne par nature + famille + type + taille, repères 1..n.
        Assert.Equal(new[] { "1", "2", "3", "4", "5" }, d.Nomenclature.Select(l => l.RepereTexte));
        Assert.Equal(new[] { "Bride:2", "Coude:1", "Réduction:1", "Té:1", "Vanne:1" },
            d.Nomenclature.Select(l => l.Nature + ":" + l.Quantite).OrderBy(s => s));
        // The two flanges share family, type and size, so they fall into one bill-of-materials
        // line with quantity 2 and both ids.
        Assert.Equal(new long[] { 13, 14 }, d.Nomenclature.Single(l => l.Nature == "Bride").Ids.Order());
        // Repères encadrés sur l'iso : ceux des pièces autres que coudes et brides.
        Assert.Equal(d.Nomenclature.Where(l => l.Nature is "Té" or "Réduction" or "Vanne").Select(l => l.RepereTexte).Order(),
            d.Textes.Where(t => t.Cadre).Select(t => t.Contenu).Order());

        // Débit : un repère par tube, avec sa longueur ; on part de l'extrémité la plus basse.
        Assert.Equal(new[] { "T1", "T2", "T3", "T4", "T5", "T6" }, d.Debit.Select(l => l.Repere));
        // Tube 6 comes first because its far end, at z −40, is the lowest end of the network.
        Assert.Equal(6L, d.Debit[0].Id);
        // √(700² + 40²) = √491600 ≈ 701.1, the true 3D length rather than the 700 seen in plan.
        Assert.Equal(701.1, d.Debit[0].Longueur, 1);
        // The remaining tubes in plan: T1 1000, T2 800, T3 600, T5 500, T4 400.
        Assert.Equal(new[] { 400.0, 500, 600, 800, 1000 }, d.Debit.Skip(1).Select(l => l.Longueur).Order());
        // Tube 5 was built with dn 50, so its cut-list entry shows DN50.
        Assert.Equal("DN50", d.Debit.Single(l => l.Id == 5).DN);

        // Cotes en chaîne par alignement, et la totale quand il y en a plusieurs : fil du té
        // 700 + 100 + 500 = 1300, branche 500 + 20 + 20 + 100 = 640, pente 800 en plan, coude 1100 et 1000.
        Assert.Equal(new[] { 20, 20, 100, 100, 500, 500, 640, 700, 800, 1000, 1100, 1300 },
            d.Cotes.Select(c => int.Parse(c.Valeur)).Order());

        // The slope text uses a comma decimal and carries the 40 mm height difference of tube 6.
        Assert.Contains(d.Textes, t => t.Contenu == "pente 5,0 % — Δz 40");
    }

    [Fact]
    public void Deux_piquages_sur_un_tube_coupent_chacun_sa_moitie()
    {
        // Deux piquages à 300 et 700 mm sur un tube de 1000 mm, que le tube ne voit pas.
        Composant Piquage(long id, double x) => Piece(id, "Raccord", "TapPerpendicular", "Piquage",
            new Connecteur { Index = 0, Position = V(x, 50), Direction = V(0, -1), Diametre = 50, VersComposant = 1 },
            K(1, V(x, 150), V(0, 1), 50));
        // Each tap points at tube 1 through its connector 0, but tube 1 has no link back, so the
        // analysis must find the taps on the tube by geometry alone.
        var reseau = new Reseau { Nom = "P", Composants = new() { Tube(1, V(0, 0), V(1000, 0)), Piquage(20, 300), Piquage(21, 700) } };

        var analyse = Analyse.Construire(reseau, new Reglages());

        // The node of tap 21 sits on the tube axis at x = 700, below its connector at (700, 50).
        Assert.Equal(V(700, 0), analyse.Noeuds.Single(n => n.Composant?.Id == 21).PointModele);
        // Tube 1 is cut at 300 and 700, giving edges of 300, 400 and 300 that all still refer to
        // tube 1.
        Assert.Equal(new[] { 300.0, 300, 400 }, analyse.Aretes.Where(a => a.Tubes.Any(t => t.Id == 1)).Select(a => a.Longueur).Order());
    }

    [Fact]
    public void Classer_par_type_de_piece_par_regle_puis_par_connecteurs()
    {
        // The added rule maps any family containing "pot de purge" to Filtre; N classifies a
        // single part against these settings.
        var r = new Reglages();
        r.Regles.Add(new Regle("pot de purge", "Filtre"));
        Nature N(string categorie, string typePiece, string famille, params Connecteur[] k) =>
            Analyse.Classer(Piece(1, categorie, typePiece, famille, k), r);
        // Kx puts a connector on the x axis at ±1 facing outward, so Kx(0, -1) and Kx(1, 1) form a
        // straight pass.
        Connecteur Kx(int i, double sens, double dia = 100) => K(i, V(sens, 0), V(sens, 0), dia);

        // The Tube category wins even when the family name reads "Vanne".
        Assert.Equal(Nature.Tube, N("Tube", "", "Vanne"));
        Assert.Equal(Nature.Coude, N("Raccord", "Elbow", "Bride coudée"));
        Assert.Equal(Nature.Te, N("Raccord", "Tee", "X"));
        Assert.Equal(Nature.Reduction, N("Raccord", "Transition", "X"));
        Assert.Equal(Nature.Bride, N("Raccord", "PipeFlange", "X"));
        Assert.Equal(Nature.Vanne, N("Accessoire", "ValveNormal", "X"));
        // Les règles passent avant le type de vanne, sans tenir compte des accents.
        Assert.Equal(Nature.Clapet, N("Accessoire", "ValveNormal", "Clapet anti-retour"));
        // Matching ignores both case and accents: "Pot de Purgé" matches "pot de purge".
        Assert.Equal(Nature.Filtre, N("Accessoire", "", "Pot de Purgé"));
        // Sinon les connecteurs.
        Assert.Equal(Nature.Coude, N("Raccord", "", "X", Kx(0, -1), K(1, V(0, 1), V(0, 1))));
        Assert.Equal(Nature.Reduction, N("Raccord", "", "X", Kx(0, -1), Kx(1, 1, 50)));
        Assert.Equal(Nature.Manchon, N("Raccord", "", "X", Kx(0, -1), Kx(1, 1)));
        Assert.Equal(Nature.Bouchon, N("Raccord", "", "X", Kx(0, 1)));
        Assert.Equal(Nature.Te, N("Raccord", "", "X", Kx(0, -1), Kx(1, 1), K(2, V(0, 1), V(0, 1))));
        Assert.Equal(Nature.Accessoire, N("Accessoire", "", "X", Kx(0, -1), Kx(1, 1)));
    }

    [Fact]
    public void La_licence_decide_du_mode_et_dit_pourquoi_elle_refuse()
    {
        // All decisions use this fixed instant instead of the clock, so the results do not depend
        // on when the test runs.
        var maintenant = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        // Il(n) gives the ticks of the moment n days before that instant; fractions such as 0.5
        // are allowed.
        long Il(double jours) => maintenant.AddDays(-jours).Ticks;
        DecisionLicence D(EtatLicence e, bool configuree = true) => RegleLicence.Decider(e, maintenant, configuree);

        // Without configuration the mode is NonConfiguree even though the state is empty.
        Assert.Equal(ModeLicence.NonConfiguree, D(new EtatLicence(), false).Mode);
        Assert.Equal(ModeLicence.AppStore, D(new EtatLicence { AppStoreValide = true, DerniereValidationAppStore = Il(1) }).Mode);
        Assert.Equal(ModeLicence.Directe, D(new EtatLicence { DirecteValide = true, DerniereValidationDirecte = Il(1) }).Mode);
        var essai = D(new EtatLicence { DebutEssai = Il(1) });
        // A trial started one day ago has 2 days left and is allowed.
        Assert.Equal((ModeLicence.Essai, 2, true), (essai.Mode, essai.JoursRestants, essai.Autorise));

        // Three refusals, each with the word its message must contain: a trial started 4 days ago,
        // a direct licence whose expiry passed half a day ago, and a direct licence last validated
        // 16 days ago.
        foreach (var (e, raison) in new[]
        {
            (new EtatLicence { DebutEssai = Il(4) }, "essai terminée"),
            (new EtatLicence { DirecteValide = true, DerniereValidationDirecte = Il(1), ExpirationDirecte = Il(0.5) }, "expiré"),
            (new EtatLicence { DirecteValide = true, DerniereValidationDirecte = Il(16) }, "plus de 15 jours"),
        })
        {
            var refus = D(e);
            Assert.Equal((ModeLicence.Expiree, false), (refus.Mode, refus.Autorise));
            Assert.Contains(raison, refus.Message);
        }
    }

    [Fact]
    public void Charger_remet_a_leur_defaut_les_reglages_absents_du_fichier()
    {
        // Reglages.Dossier resolves under the temporary configuration folder Dossiers sets up, so
        // this write does not touch real settings.
        Directory.CreateDirectory(Reglages.Dossier);
        // The file sets only Soudures; every other setting must come back with its default value.
        File.WriteAllText(Reglages.Fichier, "{\"Soudures\":true}");
        try
        {
            var r = Reglages.Charger();
            var defaut = new Reglages();
            Assert.True(r.Soudures);
            Assert.Equal((defaut.TailleTexte, defaut.FormatDN, defaut.CotesDetail, defaut.Regles.Count),
                (r.TailleTexte, r.FormatDN, r.CotesDetail, r.Regles.Count));
        }
        finally { File.Delete(Reglages.Fichier); }
    }

    [Fact]
    public void La_signature_change_quand_un_connecteur_bouge_au_dela_de_l_arrondi()
    {
        var reseau = Exemple();
        // The signature comes from the components' connectors, so moving one connector is enough
        // to test it.
        string avant = reseau.Signature();
        var k = reseau.Composants[0].Connecteurs[0];
        k.Position += V(0.1, 0);
        // A 0.1 mm move stays within the rounding, so the signature stays the same.
        Assert.Equal(avant, reseau.Signature());
        // A further 5 mm move crosses the rounding and changes the signature.
        k.Position += V(5, 0);
        Assert.NotEqual(avant, reseau.Signature());
    }

    [Fact]
    public void Disposition_ecarte_les_textes_des_axes_et_les_uns_des_autres()
    {
        // One horizontal axis from −50 to 50, with 1.2 as the margin texts must keep from it.
        var axe = (new V2(-50, 0), new V2(50, 0), 1.2);
        var a = new Texte(new V2(0, 0), "DN100");
        var b = new Texte(new V2(0, 0), "DN100");
        var loin = new Texte(new V2(0, 30), "T1");
        // Two identical texts start right on the axis and one text sits 30 above it. 2.5 is the
        // text height, half of which is the 1.25 in the check below.
        Disposition.Placer(new List<Texte> { a, b, loin }, new[] { axe }, 2.5, new List<Texte>());

        // Hors de l'axe de sa demi-hauteur plus la marge, et pas l'un sur l'autre.
        Assert.All(new[] { a, b }, t => Assert.True(Math.Abs(t.Position.Y) >= 1.25 + 1.2));
        Assert.True(Math.Abs(a.Position.Y - b.Position.Y) >= 2.5);
        // A text already clear of the axis and of the others keeps its position.
        Assert.Equal(new V2(0, 30), loin.Position);
    }

    [Fact]
    public void Fiches_donnent_le_repere_de_nomenclature_aux_pieces_et_de_debit_aux_tubes()
    {
        var (analyse, d) = Dessiner();
        // Fiches.Calculer reads the analysis and the drawing built from it, so the repères match
        // those on the iso.
        var fiches = Fiches.Calculer(analyse, d);

        var bride = d.Nomenclature.Single(l => l.Nature == "Bride");
        // Parts carry their bill-of-materials repère and an empty cut-list repère.
        Assert.All(new[] { fiches[13], fiches[14] }, f => Assert.Equal((bride.RepereTexte, "", bride.Designation), (f.Repere, f.RepereDebit, f.Designation)));
        var t5 = fiches[5];
        // Tubes carry the reverse: the cut-list repère and an empty part repère, plus the DN,
        // "family : type", material, schedule and wall thickness.
        Assert.Equal((d.Debit.Single(l => l.Id == 5).Repere, "", "DN50", "Tube acier : Standard", "P235GH", "40", "6,02 mm"),
            (t5.RepereDebit, t5.Repere, t5.DN, t5.Designation, t5.Specification, t5.Schedule, t5.Serie));
        // There are 12 components in Exemple, so there is one sheet row per id.
        Assert.Equal(12, fiches.Count);   // chaque composant, une fois

        // Un tri alphabétique des fiches suit les repères de l'iso : pièces, puis tubes.
        Assert.Equal(d.Nomenclature.SelectMany(l => l.Ids.Select(_ => l.RepereTexte)).Concat(d.Debit.Select(l => l.Repere)),
            fiches.OrderBy(kv => kv.Key % 5).Select(kv => kv.Value).OrderBy(f => f.Tri, StringComparer.Ordinal).Select(f => f.Repere + f.RepereDebit));
    }
}
