using Autodesk.Revit.DB;
using IsoTuyauterie.Coeur;
using IsoTuyauterie.Revit;
using Xunit;

namespace IsoTuyauterie.Tests;

/// <summary>L'iso schématique, de l'assemblage à la feuille, dans l'ordre de CommandeGenerer après ses fenêtres.</summary>
public class SchemaTests
{
    // Les paramètres partagés « Repère ISO » et « Repère débit ISO » (GUID fixes).
    private static readonly Guid Repere = new("2f1c5a70-7b2e-4c2a-9d11-0a5e6d8e2101"), RepereDebit = new("6d5090b4-1f62-4050-9155-4e92a1c26545");

    [Fact]
    public void L_iso_schematique_va_de_l_assemblage_a_sa_feuille()
    {
        var doc = new Document("Usine");
        var asm = Modele.Assemblage(doc, out var m);
        // {nom} takes the assembly name, so P-{nom} gives the sheet number P-A1.
        var reglages = new Reglages { ModeleNumero = "P-{nom}" };
        var alertes = new List<string>();
        // Every step runs in one transaction, committed before any assertion.
        using var trans = new Transaction(doc, "Isométrique A1");
        trans.Start();

        var reseau = Extraction.Lire(doc, asm, alertes);
        var audit = Path.Combine(Reglages.Dossier, "derniers", CommandeGenerer.Fichier("A1") + ".json");
        // The network goes out to its JSON audit file and back. Equal signatures show the round
        // trip keeps everything the signature covers.
        reseau.Ecrire(audit);
        var lu = Reseau.Lire(audit);
        Assert.Equal(reseau.Signature(), lu.Signature());
        var analyse = Analyse.Construire(lu, reglages);
        var dessin = Dessinateur.Dessiner(analyse, new OptionsDessin { Renvoi = Nomenclatures.Renvois(doc), Tableaux = false });
        var vue = new RenduRevit(doc, reglages).Creer(dessin, Iso3D.NomVueLibre(doc, "ISO - A1"));
        var parametres = Nomenclatures.Parametres(doc);
        Nomenclatures.EcrireFiches(doc, asm, Fiches.Calculer(analyse, dessin));
        var nomenclatures = Nomenclatures.Creer(doc, asm, parametres, null, alertes, reglages, false);
        var feuille = Feuilles.Placer(doc, "A1", new List<View> { vue }, nomenclatures, reglages, null, alertes);
        trans.Commit();

        // La vue : les axes en traits de détail, les DN et les repères en textes, les symboles groupés par nature.
        Assert.Equal("ISO - A1", vue.Name);
        var dansVue = new FilteredElementCollector(doc, vue.Id).ToList();
        Assert.Contains(dansVue.OfType<DetailCurve>(), c => c.LineStyle.Name == "ISO - Axe tuyauterie");
        var textes = dansVue.OfType<TextNote>().Select(t => t.Text).ToList();
        Assert.Contains("DN100 · T1", textes);
        // Labels the reduction from T3 (DN100) to T5 (DN50).
        Assert.Contains("DN100×50", textes);
        // Only the symbol groups present are checked; each must be one of these four types.
        Assert.Subset(dansVue.OfType<Group>().Select(g => g.GroupType.Name).ToHashSet(),
            new HashSet<string> { "ISO - Vanne", "ISO - Coude", "ISO - Te", "ISO - Reduction" });

        // Les fiches : le repère de chaque pièce, celui que l'iso inscrit ; le repère de débit de chaque tube.
        string Lu(Element e, Guid g) => e.get_Parameter(g)?.AsString();
        // Four ids: elbow, tee, reduction and valve. The tubes are marked through the cut-list
        // mark instead.
        Assert.Equal(4, dessin.Nomenclature.Sum(l => l.Ids.Count));
        foreach (var l in dessin.Nomenclature)
            Assert.All(l.Ids, id => Assert.Equal(l.RepereTexte, Lu(doc.GetElement(new ElementId(id)), Repere)));
        Assert.Contains(Lu(m.Vanne, Repere), textes);
        Assert.Equal(new[] { "T1", "T2", "T3", "T4", "T5" }, m.Tubes.Select(t => Lu(t, RepereDebit)).Order());

        // Les nomenclatures et leurs colonnes.
        var vues = nomenclatures.Select(id => (ViewSchedule)doc.GetElement(id)).ToList();
        Assert.Equal(new[] { "A1 - Nomenclature", "A1 - Débit des tubes" }, vues.Select(v => v.Name));
        string Champs(ViewSchedule v) => string.Join(",", Enumerable.Range(0, v.Definition.GetFieldCount()).Select(i => v.Definition.GetField(i).ColumnHeading));
        Assert.Equal("Rep.,Désignation,Ø,Spécification,Sch.,Série,Qté,Longueur,Tri", Champs(vues[0]));
        Assert.Equal("Rep.,Ø,Longueur,Spécification,Sch.,Série", Champs(vues[1]));

        // La feuille neuve, numérotée d'après le réglage, porte la vue et les deux nomenclatures.
        Assert.Equal("P-A1", feuille.SheetNumber);
        var surFeuille = new FilteredElementCollector(doc, feuille.Id).ToList();
        Assert.Equal(vue.Id, surFeuille.OfType<Viewport>().Single().ViewId);
        // Order matters: the main schedule, then the tube cut list, as Nomenclatures.Creer
        // returned them.
        Assert.Equal(nomenclatures, surFeuille.OfType<ScheduleSheetInstance>().Select(s => s.ScheduleId));
    }
}
