/*
 * Runs the Revit-side commands against in-memory documents and checks their effects and the
 * dialogs they show. Executer is the common entry point that calls IExternalCommand.Execute the
 * way Revit would; Iso3DTests reuses it. The dialogs each command shows are read from the last
 * entries of TaskDialog.Shown. Several tests write the shared settings file and restore it or
 * toggle it back afterwards. Others generate iso views through Iso3DTests.Generer before exporting
 * or updating them.
 */
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IsoTuyauterie.Coeur;
using IsoTuyauterie.Licence;
using IsoTuyauterie.Revit;
using Xunit;

namespace IsoTuyauterie.Tests;

/// <summary>Démarrage, soudures, licence, réglages et feuilles, par le code des commandes.</summary>
public class CommandesTests
{
    /// <summary>
    /// The message returned by the command is thrown away; the tests check the result, the dialogs
    /// and the document instead.
    /// </summary>
    internal static Result Executer(IExternalCommand commande, Document doc)
    {
        string message = "";
        return commande.Execute(new ExternalCommandData(new UIApplication(doc.Application)), ref message, new ElementSet());
    }

    [Fact]
    public void LeManifesteDemarreUneApplicationDuComplement()
    {
        // The manifest must sit next to the test binaries and hold exactly one AddIn element.
        var addin = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "IsoTuyauterie.addin")).Descendants("AddIn").Single();
        Assert.Equal("Application", addin.Attribute("Type")!.Value);
        Assembly complement = typeof(App).Assembly;
        Assert.Equal(Path.GetFileName(complement.Location), addin.Element("Assembly")!.Value);
        // throwOnError makes a wrong class name fail here rather than later in the assertion.
        Type demarrage = complement.GetType(addin.Element("FullClassName")!.Value, throwOnError: true)!;
        Assert.True(typeof(IExternalApplication).IsAssignableFrom(demarrage));
    }

    [Fact]
    public void SouduresBasculeLeReglageEtLeDit()
    {
        var doc = new Document();
        // The starting value depends on earlier tests, so the test reads it instead of assuming
        // it.
        bool avant = Reglages.Charger().Soudures;
        Assert.Equal(Result.Succeeded, Executer(new CommandeSoudures(), doc));
        Assert.Equal(!avant, Reglages.Charger().Soudures);
        Assert.StartsWith(avant ? "Points de soudure désactivés" : "Points de soudure activés", TaskDialog.Shown[^1].MainInstruction);
        // A second run toggles the setting back, leaving the shared settings file as it was found.
        Executer(new CommandeSoudures(), doc);
        Assert.Equal(avant, Reglages.Charger().Soudures);
    }

    [Fact]
    public void LEssaiCommenceAuPremierUsageEtLaCleSeVerifieSansServeur()
    {
        // Clears the private static flag through reflection, so the trial reminder can show again
        // during this run.
        typeof(GardeLicence).GetField("_rappelEssai", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        var app = new UIApplication(new Document().Application);
        int avant = TaskDialog.Shown.Count;
        Assert.True(GardeLicence.Autoriser(app));
        // Two authorisations, but exactly one "Essai gratuit : 3 jour(s)" dialog: the reminder
        // shows only once while the flag stays set.
        Assert.True(GardeLicence.Autoriser(app));
        Assert.Single(TaskDialog.Shown.Skip(avant), d => d.MainInstruction.StartsWith("Essai gratuit : 3 jour(s)"));
        Assert.Equal(ModeLicence.Essai, Licence.Licence.Etat().Mode);
        // The trial start was written when the trial began, so it lies within the last few
        // minutes.
        Assert.True(new DateTime(Licence.Licence.Charger().DebutEssai, DateTimeKind.Utc) > DateTime.UtcNow.AddMinutes(-10));

        // The key is checked locally, so this call never needs a server, and the surrounding
        // spaces do not make it valid.
        Assert.Equal("Clé de licence invalide.", Licence.Licence.Activer(" 1234 "));
        Assert.Equal("Aucune clé activée sur ce poste.", Licence.Licence.Desactiver());
        // The two checks differ only in the UIApplication: one wraps a new Application, the other
        // the document's application used above.
        Assert.False(new DisponibleSiLicence().IsCommandAvailable(new UIApplication(new Application()), new CategorySet()));
        Assert.True(new DisponibleSiLicence().IsCommandAvailable(app, new CategorySet()));
    }

    [Fact]
    public void LesReglagesSEnregistrentEtReviennentAuxValeursParDefaut()
    {
        var r = Reglages.Charger();
        r.CouleurCotes = "#00FF00"; r.Transparence = 35; r.TailleTexte = 3.5; r.CoteEnPente = "Reelle";
        r.Regles = new List<Regle> { new("robinet", "Vanne") };
        r.Symboles = new List<ChoixSymbole> { new() { Nature = "Vanne", Source = Reglages.PrefixeIso + "Clapet" } };
        r.Enregistrer();
        var lus = Reglages.Charger();
        Assert.Equal(("#00FF00", 35, 3.5, "Reelle"), (lus.CouleurCotes, lus.Transparence, lus.TailleTexte, lus.CoteEnPente));
        Assert.Equal("robinet", Assert.Single(lus.Regles).Motif);
        // The Vanne nature has a saved ISO symbol choice, so a "Vanne à boisseau" family resolves
        // to that choice.
        Assert.Equal("Symbole ISO : Clapet", lus.SourceSymbole("Vanne", "Vanne à boisseau"));

        // « Valeurs par défaut » : la fenêtre recopie champ à champ un Reglages neuf.
        var neuf = new Reglages();
        foreach (var f in typeof(Reglages).GetFields(BindingFlags.Instance | BindingFlags.Public))
            f.SetValue(lus, f.GetValue(neuf));
        lus.Enregistrer();
        var defaut = Reglages.Charger();
        // The default values after the field-by-field copy: "#D01010", 80 and 2.5.
        Assert.Equal(("#D01010", 80, 2.5), (defaut.CouleurCotes, defaut.Transparence, defaut.TailleTexte));
        Assert.Equal(Reglages.ReglesParDefaut().Count, defaut.Regles.Count);
        Assert.Empty(defaut.Symboles);
    }

    [Fact]
    public void MettreAJourToutesLesIsosAppliqueLesNouveauxReglages()
    {
        var doc = new Document();
        var vue = Iso3DTests.Generer(doc, Modele.Assemblage(doc), new());
        // The larger text size must show up in the text types of the updated view.
        var r = Reglages.Charger();
        r.TailleTexte = 4;
        r.Enregistrer();
        try
        {
            // Ce que fait « Réglages » après sa fenêtre, case « Mettre à jour toutes les vues iso » cochée.
            Assert.Contains("ISO 3D - A1 (mise à jour) : OK", MiseAJour.Executer(doc, Stockage.VuesIso(doc).ToList(), true));
            var textes = new FilteredElementCollector(doc, vue.Id).OfType<TextNote>().ToList();
            Assert.NotEmpty(textes);
            // Each text type name starts with "ISO 4.0 mm", which shows the new size reached the
            // view.
            Assert.All(textes, t => Assert.StartsWith("ISO 4.0 mm", doc.GetElement(t.GetTypeId()).Name));
        }
        finally { new Reglages().Enregistrer(); }
    }

    [Fact]
    public void ExporterEcritLePdfEtLeDwgDeChaqueIsoACoteDuModele()
    {
        var doc = new Document();
        string dossier = Directory.CreateTempSubdirectory("modele-").FullName;
        // Exports go into an ISO folder next to the saved model path, so the document is first
        // saved into a fresh temporary folder.
        doc.SaveAs(Path.Combine(dossier, "Usine.rvt"));
        var ui = new UIDocument(doc);
        var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
        var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElement().Id;
        ui.ActiveView = ViewPlan.Create(doc, vft.First(v => v.ViewFamily == ViewFamily.FloorPlan).Id, level);

        // No iso view exists yet, so the command cancels and says so.
        Assert.Equal(Result.Cancelled, Executer(new CommandeExporter(), doc));
        Assert.StartsWith("Aucune vue « ISO - … »", TaskDialog.Shown[^1].MainInstruction);

        Iso3DTests.Generer(doc, Modele.Assemblage(doc), new());
        // A drafting view named with the "ISO - " prefix is exported too, giving two views.
        ViewDrafting.Create(doc, vft.First(v => v.ViewFamily == ViewFamily.Drafting).Id).Name = "ISO - A1";
        Assert.Equal(Result.Succeeded, Executer(new CommandeExporter(), doc));
        Assert.StartsWith("2 vue(s) exportée(s) en PDF et DWG", TaskDialog.Shown[^1].MainInstruction);
        var fichiers = Directory.GetFiles(Path.Combine(dossier, "ISO")).Select(Path.GetFileName).Order();
        // Each view gives one .dwg and one .pdf named after the view.
        Assert.Equal(new[] { "ISO - A1.dwg", "ISO - A1.pdf", "ISO 3D - A1.dwg", "ISO 3D - A1.pdf" }, fichiers);
    }

    [Fact]
    public void LesFeuillesSuiventLesModelesDesReglages()
    {
        var doc = new Document();
        var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .First(v => v.ViewFamily == ViewFamily.Drafting);
        View Vue(string nom) { var v = ViewDrafting.Create(doc, vft.Id); v.Name = nom; return v; }
        // {nom} in the templates is replaced by the name passed to Placer, here the line name.
        var r = new Reglages { ModeleNumero = "ISO-{nom}", ModeleNomFeuille = "Isométrique {nom}" };
        var alertes = new List<string>();

        // A sheet numbered "ISO-L1" already exists, so the new sheet has to take "ISO-L1-2".
        ViewSheet.Create(doc, ElementId.InvalidElementId).SheetNumber = "ISO-L1";
        var a = Vue("ISO - L1");
        ViewSheet f1 = Feuilles.Placer(doc, "L1", new List<View> { a }, new List<ElementId>(), r, null, alertes);
        Assert.Equal(("ISO-L1-2", "Isométrique L1"), (f1.SheetNumber, f1.Name));
        // SurUneFeuille confirms the view was placed on the sheet just created.
        Assert.True(Feuilles.SurUneFeuille(doc, a));

        // Feuille existante : la vue déjà posée est signalée et n'est pas posée deux fois.
        var b = Vue("ISO - L2");
        r.ModeFeuille = "Existante";
        // With ModeFeuille "Existante" the given sheet id is reused, and the same sheet object
        // comes back.
        Assert.Same(f1, Feuilles.Placer(doc, "L2", new List<View> { a, b }, new List<ElementId>(), r, f1.Id, alertes));
        var poses = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().ToList();
        // Only two viewports exist, a once and b once, so view a was not placed a second time.
        Assert.Equal(2, poses.Count);
        Assert.All(poses, p => Assert.Equal(f1.Id, p.SheetId));
        Assert.Contains(alertes, x => x.StartsWith("« ISO - L1 » est déjà sur une autre feuille"));

        r.ModeFeuille = "Aucune";
        // With ModeFeuille "Aucune" no sheet is made and Placer returns null.
        Assert.Null(Feuilles.Placer(doc, "L3", new List<View> { Vue("ISO - L3") }, new List<ElementId>(), r, null, alertes));
    }
}
