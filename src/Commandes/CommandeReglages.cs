/*
 * Loads the saved iso settings and shows them in a modal FenetreReglages window owned by Revit's
 * main window. When a document is open, the window also receives the family names of the project's
 * symbols; otherwise it gets null. After a save, the welds button is refreshed, and if the user
 * asked to update everything, all iso 3D views are regenerated through MiseAJour.Executer and its
 * report is shown.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;
using IsoTuyauterie.Ui;

namespace IsoTuyauterie
{
    /// <summary>Commande « Réglages » : ouvre les réglages des isos en fenêtre modale, sans quitter le projet.</summary>
    [Transaction(TransactionMode.Manual)]
    public class CommandeReglages : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var r = IsoTuyauterie.Coeur.Reglages.Charger();
            var dlg = new FenetreReglages(r, data.Application.ActiveUIDocument?.Document is Document doc
                ? IsoTuyauterie.Revit.RenduRevit.SymbolesProjet(doc)
                    .Select(IsoTuyauterie.Revit.RenduRevit.NomFamille).ToList()
                : null);
            // Setting the owner keeps the dialog above Revit; if this fails, the dialog is still
            // shown without an owner.
            try { new System.Windows.Interop.WindowInteropHelper(dlg).Owner = data.Application.MainWindowHandle; }
            catch { }
            dlg.ShowDialog();
            // Without a save, nothing below runs and the button is left unchanged.
            if (!dlg.Enregistre) return Result.Cancelled;
            App.MajBoutonSoudures(r.Soudures);

            var doc2 = data.Application.ActiveUIDocument?.Document;
            if (dlg.MettreAJourTout && doc2 != null)
            {
                var isos = IsoTuyauterie.Revit.Stockage.VuesIso(doc2).ToList();
                // With no iso 3D view in the project, the generic "saved" message below is shown
                // instead.
                if (isos.Count > 0)
                {
                    TaskDialog.Show("Isométriques", "Réglages enregistrés.\n\n"
                        + MiseAJour.Executer(doc2, isos, true)
                        + "\n\nLes isos schématiques se régénèrent avec le bouton « Iso schématique ».");
                    return Result.Succeeded;
                }
            }
            TaskDialog.Show("Isométriques", "Réglages enregistrés : ils s'appliquent à la prochaine génération ou mise à jour.");
            return Result.Succeeded;
        }
    }
}
