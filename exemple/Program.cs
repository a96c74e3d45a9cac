// L'exemple joue le rôle de Revit, sur la doublure de l'API (stubs/RevitAPI) : il ouvre un modèle
// de tuyauterie, lit le manifeste, démarre le complément, puis clique chaque bouton du ruban
// « Isométriques » comme l'utilisateur, en répondant aux dialogues, et affiche chaque dialogue.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IsoTuyauterie.Tests;

var session = new Application();
var doc = session.NewProjectDocument(UnitSystem.Metric);
string dossier = Directory.CreateTempSubdirectory("iso-exemple-").FullName;
doc.SaveAs(Path.Combine(dossier, "Usine.rvt"));
using (var t = new Transaction(doc, "Modèle"))
{
    t.Start();
    Modele.Assemblage(doc, "L1");
    t.Commit();
}
var uiapp = new UIApplication(session);
uiapp.ActiveUIDocument.ActiveView = VueDeDepart(doc);
Console.WriteLine($"Modèle « {doc.PathName} » : assemblage L1 (tubes, coude, té, réduction, vanne), vue active « {uiapp.ActiveUIDocument.ActiveView.Name} ».");

// Revit lit le manifeste et démarre la classe qu'il nomme.
var addin = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "IsoTuyauterie.addin")).Descendants("AddIn").Single();
Assembly complement = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, addin.Element("Assembly")!.Value));
var demarrage = (IExternalApplication)Activator.CreateInstance(complement.GetType(addin.Element("FullClassName")!.Value, true)!)!;
int erreurs = 0;
Lancer("Démarrage (" + demarrage.GetType().FullName + ".OnStartup)", () => demarrage.OnStartup(new UIControlledApplication(session)));

// Les boutons du ruban, dans leur ordre, avec les réponses de l'utilisateur aux dialogues.
Cliquer("Iso 3D", "IsoTuyauterie.CommandeIso3D");
Cliquer("Mettre à jour", "IsoTuyauterie.CommandeMiseAJour");
Cliquer("Remettre en place", "IsoTuyauterie.CommandeRemettreEnPlace", TaskDialogResult.CommandLink2);
Cliquer("Iso schématique", "IsoTuyauterie.CommandeSchema");
Cliquer("Feuilles", "IsoTuyauterie.CommandeFeuilles");
Cliquer("Exporter PDF / DWG", "IsoTuyauterie.CommandeExporter");
Cliquer("Soudures", "IsoTuyauterie.CommandeSoudures");
Cliquer("Licence", "IsoTuyauterie.Licence.CommandeLicence");
Cliquer("Réglages", "IsoTuyauterie.CommandeReglages");
Console.WriteLine(erreurs == 0 ? "Fin de l'exemple." : $"Fin de l'exemple : {erreurs} erreur(s).");
return erreurs == 0 ? 0 : 1;

// Revit lance la commande du bouton sur le document actif.
void Cliquer(string bouton, string classe, params TaskDialogResult[] reponses)
{
    TaskDialog.Answers.Clear();
    foreach (var r in reponses) TaskDialog.Answers.Enqueue(r);
    Lancer("« " + bouton + " »", () =>
    {
        string message = "";
        var commande = (IExternalCommand)Activator.CreateInstance(complement.GetType(classe, true)!)!;
        Console.WriteLine("    → " + commande.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet()));
    });
}

// Une fenêtre WPF ne peut pas se charger ici : l'exemple le dit une fois et continue.
void Lancer(string quoi, Action action)
{
    Console.WriteLine(quoi);
    int vus = TaskDialog.Shown.Count;
    try { action(); }
    catch (Exception ex) when (EstWpf(ex))
    {
        Console.WriteLine("    ouvre une fenêtre ou dessine une icône WPF : WPF ne tourne pas sur cette machine, passé.");
    }
    catch (Exception ex)
    {
        erreurs++;
        Console.WriteLine("    ERREUR : " + ex);
    }
    foreach (var d in TaskDialog.Shown.Skip(vus))
    {
        Console.WriteLine($"    [{d.Title}] {d.MainInstruction}".TrimEnd().Replace("\n", "\n      "));
        if (!string.IsNullOrEmpty(d.MainContent)) Console.WriteLine("      " + d.MainContent.Replace("\n", "\n      "));
        foreach (var (id, texte, _) in d.CommandLinks) Console.WriteLine($"      ({(int)id}) {texte}");
    }
}

static bool EstWpf(Exception ex) =>
    ex is FileNotFoundException f && (f.FileName ?? "").StartsWith("Presentation")
    || ex is FileNotFoundException g && (g.FileName ?? "").StartsWith("WindowsBase")
    || ex.InnerException != null && EstWpf(ex.InnerException);

// La vue que Revit ouvre avec le projet : le plan du premier niveau.
static View VueDeDepart(Document doc)
{
    var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.FloorPlan);
    return ViewPlan.Create(doc, type.Id, new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElement().Id);
}
