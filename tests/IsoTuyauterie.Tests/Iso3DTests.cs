/*
 * Tests the 3D iso view from the command code. It covers generation and a second view in the
 * opposite direction, the axis family, updates after the assembly changes, putting stray texts
 * back and hiding axes in other views. Generer repeats what the Iso 3D command does, and other
 * test classes call it too. Stockage.Lire returns the data saved on a view: the assembly id, the
 * signature, the schedules and the annotation ids that updates replace.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IsoTuyauterie.Coeur;
using IsoTuyauterie.Revit;
using Xunit;

namespace IsoTuyauterie.Tests;

/// <summary>La vue iso 3D : génération, mise à jour, axes gardés dans leur vue, par le code des commandes.</summary>
public class Iso3DTests
{
    /// <summary>Comme « Iso 3D » : les familles de l'iso hors transaction, puis la vue dans sa transaction.</summary>
    internal static View3D Generer(Document doc, AssemblyInstance asm, List<string> alertes, int orientation = -1, string? nom = null)
    {
        // Settings are read from the shared file, so earlier tests that saved changes affect this
        // helper.
        var r = Reglages.Charger();
        // The families are made outside the view transaction, before it starts.
        if (r.VueAssemblage) FamillesIso.Assurer(doc, alertes);
        using var t = new Transaction(doc, "Iso");
        t.Start();
        // orientation −1 and a null name leave both choices to Iso3D.Generer.
        var vue = Iso3D.Generer(doc, asm, r, null, alertes, orientation, nom);
        t.Commit();
        return vue;
    }

    /// <summary>La sous-catégorie des axes de l'iso (famille « ISO - Axe » : réglage VueAssemblage par défaut).</summary>
    private static Category Axes(Document doc) => doc.Settings.Categories[BuiltInCategory.OST_GenericModel].SubCategories[FamillesIso.Axe];

    private static List<Element> Annotations(Document doc, View vue) => Stockage.Lire(vue)!.Annotations.Select(doc.GetElement).ToList();

    [Fact]
    public void GenererFaitLaVueIsoPuisSaSeconde()
    {
        var doc = new Document();
        var asm = Modele.Assemblage(doc);
        var alertes = new List<string>();
        var vue = Generer(doc, asm, alertes);

        Assert.Equal("ISO 3D - A1", vue.Name);
        var d = Stockage.Lire(vue)!;
        Assert.Equal(asm.Id, d.Assemblage);
        // The stored signature equals a fresh read of the unchanged assembly, which is what
        // AChange compares against.
        Assert.Equal(Extraction.Lire(doc, asm, new()).Signature(), d.Signature);
        Assert.Equal(new[] { "A1 - Nomenclature", "A1 - Débit des tubes" }, d.Nomenclatures.Select(id => doc.GetElement(id).Name));
        var faits = Annotations(doc, vue);
        var cotes = faits.OfType<Dimension>().ToList();
        Assert.NotEmpty(cotes);
        Assert.All(cotes, c => Assert.Equal("ISO - Cote rouge", c.DimensionType.Name));
        Assert.Contains(cotes, c => c.ValueOverride == "1100");
        Assert.Contains(faits.OfType<TextNote>(), t => t.Text.StartsWith("DN100") && t.OwnerViewId == vue.Id);
        var axes = faits.Where(FamillesIso.EstAjoutIso).ToList();
        Assert.NotEmpty(axes);
        // The axis instances are added as members of the assembly itself.
        Assert.All(axes, a => Assert.Contains(a.Id, asm.GetMemberIds()));
        // Colours are compared as integers, so two colour objects with the same value match.
        Assert.All(axes, a => Assert.Equal(Couleurs.Int(Couleurs.De("#D01010")), Couleurs.Int(vue.GetElementOverrides(a.Id).ProjectionLineColor)));

        // Adding 2 modulo 4 picks the opposite quadrant, for example 1 becomes 3, so the second
        // view looks from the other side.
        var seconde = Generer(doc, asm, alertes, (Iso3D.DernierQuadrant + 2) % 4, "ISO 3D - A1 (Nord-Est)");
        Assert.Equal("ISO 3D - A1 (Nord-Est)", seconde.Name);
        XYZ avant = vue.GetOrientation().ForwardDirection, oppose = seconde.GetOrientation().ForwardDirection;
        // The forward directions are opposite in plan, checked to 9 places.
        Assert.Equal(-avant.X, oppose.X, 9);
        Assert.Equal(-avant.Y, oppose.Y, 9);
        // Each view's axes are hidden in the other view, so a view never shows both sets.
        Assert.All(axes, a => Assert.True(a.IsHidden(seconde)));
        Assert.All(Annotations(doc, seconde).Where(FamillesIso.EstAjoutIso), a => Assert.True(a.IsHidden(vue)));
    }

    [Fact]
    public void LaFamilleDeLAxeTientSonSegment()
    {
        var doc = new Document();
        FamillesIso.Assurer(doc, new());
        var famille = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Single(f => f.Name == FamillesIso.Axe);
        // The family document is opened for editing so its lines, planes and dimensions can be
        // inspected.
        var fam = doc.EditFamily(famille);
        var ligne = Assert.Single(new FilteredElementCollector(fam).OfClass(typeof(ModelCurve)).Cast<ModelCurve>());
        Assert.Equal(FamillesIso.Axe, ligne.Subcategory.Name);
        var plans = new FilteredElementCollector(fam).OfClass(typeof(ReferencePlane)).Select(p => p.Id.Value).ToList();
        var alignes = new FilteredElementCollector(fam).OfClass(typeof(Dimension)).Cast<Dimension>()
            .Select(d => d.References.Cast<Reference>().Select(fam.GetElement).ToList()).ToList();
        // Every dimension references the axis line, and together they use every reference plane of
        // the family.
        Assert.All(alignes, a => Assert.Contains(ligne, a));
        Assert.Equal(plans.Order(), alignes.SelectMany(a => a.OfType<ReferencePlane>()).Select(p => p.Id.Value).Order());
    }

    /// <summary>La vanne posée face à face, sans ConnectTo : l'analyse joint ses connecteurs, la signature gardée est celle lue.</summary>
    [Fact]
    public void LaMiseAJourSuitLAssemblage()
    {
        var doc = new Document();
        var asm = Modele.Assemblage(doc, out var pieces, raccorder: false);
        var vue = Generer(doc, asm, new());
        // Right after generation nothing has changed; the out parameter gives the assembly read
        // from the view's data.
        Assert.False(Iso3D.AChange(doc, vue, out var lu));
        Assert.Equal(asm.Id, lu!.Id);

        // Moving one tube 50 up changes the connector positions, and so the signature.
        ElementTransformUtils.MoveElement(doc, pieces.Tubes[4].Id, Modele.P(0, 0, 50));
        Assert.True(Iso3D.AChange(doc, vue, out _));
        // A scale set by hand must survive the update.
        vue.Scale = 50;
        var avant = Stockage.Lire(vue)!.Annotations;
        Assert.Contains("ISO 3D - A1 (mise à jour) : OK", MiseAJour.Executer(doc, new[] { vue }, forcer: false));
        Assert.False(Iso3D.AChange(doc, vue, out _));
        Assert.Equal(50, vue.Scale);
        // The update deletes every annotation it had placed before.
        Assert.DoesNotContain(avant, id => doc.GetElement(id) != null);

        doc.Delete(asm.Id);
        // Once the assembly is deleted, even a forced update only reports it missing.
        Assert.Contains("ISO 3D - A1 : assemblage introuvable", MiseAJour.Executer(doc, new[] { vue }, forcer: true));
    }

    [Fact]
    public void RemettreEnPlaceRetireLesTextesEgaresEtMasqueLesAxes()
    {
        var doc = new Document();
        var vue = Generer(doc, Modele.Assemblage(doc), new());
        var texte = Annotations(doc, vue).OfType<TextNote>().First();
        ViewPlan plan;
        TextNote egare;
        using (var t = new Transaction(doc, "Plan"))
        {
            t.Start();
            var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.FloorPlan);
            plan = ViewPlan.Create(doc, type.Id, new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElement().Id);
            // A copy of an iso text placed in a floor plan, where the command must remove it.
            egare = TextNote.Create(doc, plan.Id, XYZ.BasisX, texte.Text, new TextNoteOptions(texte.GetTypeId()));
            t.Commit();
        }
        new UIDocument(doc).ActiveView = plan;

        // Queues the answer the command's dialog will get when it asks.
        TaskDialog.Answers.Enqueue((TaskDialogResult)1002);
        Assert.Equal(Result.Succeeded, CommandesTests.Executer(new CommandeRemettreEnPlace(), doc));
        Assert.Null(doc.GetElement(egare.Id));
        Assert.True(plan.GetCategoryHidden(Axes(doc).Id));
        Assert.NotEmpty(Iso3D.AnnotationsIso(doc, vue));
        // The texts of the iso view remain, and its own axes stay visible there.
        Assert.False(vue.GetCategoryHidden(Axes(doc).Id));
    }

    [Fact]
    public void UneNouvelleVueNeMontrePasLesAxes()
    {
        var doc = new Document();
        Generer(doc, Modele.Assemblage(doc), new());
        var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.ThreeDimensional);
        var nouvelle = View3D.CreateIsometric(doc, type.Id);
        // The updater runs directly on the new view id, as Revit would after the view is created.
        new MasquageAxesNouvellesVues(new AddInId(Guid.NewGuid())).Execute(new UpdaterData(doc, new[] { nouvelle.Id }));
        Assert.True(nouvelle.GetCategoryHidden(Axes(doc).Id));
    }

    [Fact]
    public void LEvenementMetAJourLaVueDonnee()
    {
        var doc = new Document();
        var vue = Generer(doc, Modele.Assemblage(doc), new());
        var avant = Stockage.Lire(vue)!.Annotations;
        // The event carries the view id and runs the update outside any command.
        new EvenementMiseAJour { Vue = vue.Id }.Execute(new UIApplication(doc.Application));
        Assert.StartsWith("• ISO 3D - A1 (mise à jour) : OK", TaskDialog.Shown[^1].MainInstruction);
        Assert.DoesNotContain(avant, id => doc.GetElement(id) != null);
        Assert.NotEmpty(Annotations(doc, vue).OfType<Dimension>());
    }
}
