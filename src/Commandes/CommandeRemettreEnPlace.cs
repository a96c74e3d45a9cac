/*
 * Puts iso annotations back in their place, for the active view or the whole project as the user
 * chooses. Iso 3D views in scope are first refreshed by MiseAJour.Executer; then, in a single
 * transaction, "ISO" annotations found in non-iso views are deleted and iso axes are hidden
 * outside their isometric. Each step adds a line to a report shown at the end.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IsoTuyauterie
{
    [Transaction(TransactionMode.Manual)]
    public class CommandeRemettreEnPlace : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Licence check before any dialog or change.
            if (!IsoTuyauterie.Licence.GardeLicence.Autoriser(data.Application)) return Result.Cancelled;
            UIDocument ui = data.Application.ActiveUIDocument;
            Document doc = ui.Document;
            View vueActive = ui.ActiveView;

            var choix = new TaskDialog("Isométriques")
            {
                MainInstruction = "Remettre en place les axes, cotes et annotations des isos",
                MainContent = "Chaque iso retrouve ses axes, cotes et annotations dans sa propre vue ; ce qui s'est égaré dans d'autres vues est retiré.",
                CommonButtons = TaskDialogCommonButtons.Cancel
            };
            // When there is no active view, the link shows an empty name.
            choix.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Vue active seulement (« " + vueActive?.Name + " »)");
            choix.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Toutes les vues du projet");
            var r = choix.Show();
            if (r != TaskDialogResult.CommandLink1 && r != TaskDialogResult.CommandLink2) return Result.Cancelled;
            bool tout = r == TaskDialogResult.CommandLink2;

            var rapports = new List<string>();

            // 1) Mise à jour des isométriques concernées
            List<View3D> isos;
            if (tout)
            {
                isos = IsoTuyauterie.Revit.Stockage.VuesIso(doc).ToList();
            }
            else
            {
                // La vue active n'est une iso que si elle est dans la liste des isos
                isos = (vueActive is View3D v3 && IsoTuyauterie.Revit.Stockage.Lire(v3) != null)
                    ? new List<View3D> { v3 }
                    : new List<View3D>();
            }
            // The update runs before the cleanup transaction is opened, not inside it.
            if (isos.Count > 0)
                rapports.Add(MiseAJour.Executer(doc, isos, true));

            // 2) Nettoyage : annotations « ISO » égarées hors des isos
            using (var tx = new Transaction(doc, "Remise en place des isos"))
            {
                tx.Start();

                // The full set of iso ids is used whatever the scope, so a non-iso active view is
                // never mistaken for an iso.
                var idsIsos = new HashSet<long>(IsoTuyauterie.Revit.Stockage.VuesIso(doc).Select(v => IsoTuyauterie.Revit.Compat.Id(v.Id)));
                // With the active view only, vueActive may be null; the filter below discards it.
                IEnumerable<View> aExaminer = tout
                    ? new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    : new View[] { vueActive };

                int supprimes = 0, vues = 0;
                // Iso 3D views, "ISO - " drafting views, schedules and sheets are excluded, so
                // their annotations are never deleted.
                foreach (var v in aExaminer
                    .Where(v => v != null && !v.IsTemplate
                                && !idsIsos.Contains(IsoTuyauterie.Revit.Compat.Id(v.Id))                       // pas une des isos générées
                                && !(v is ViewDrafting && v.Name.StartsWith("ISO - "))
                                && !(v is ViewSchedule)                                                         // pas le cartouche
                                && !(v is ViewSheet)))                                                          // pas les feuilles
                {
                    var elems = IsoTuyauterie.Revit.Iso3D.AnnotationsIso(doc, v);
                    // Views with nothing to remove are not counted in vues.
                    if (elems.Count == 0) continue;
                    vues++;
                    foreach (var eid in elems)
                    {
                        // A failed delete is skipped and not counted in supprimes.
                        try { doc.Delete(eid); supprimes++; } catch { }
                    }
                }

                // 3) Axes des isos : visibles dans leur isométrie, masqués partout ailleurs
                IsoTuyauterie.Revit.Iso3D.MasquerAxesAilleurs(doc);
                // Both axis calls take only the document, so choosing the active view does not
                // narrow their scope.
                IsoTuyauterie.Revit.Iso3D.CloisonnerAxes(doc);

                // If Revit rolls back the commit, deletions and masking are discarded and only
                // that failure is reported.
                bool fait = tx.Commit() == TransactionStatus.Committed;
                if (!fait) rapports.Add("• Nettoyage annulé par Revit : rien n'a été retiré ni masqué.");
                else rapports.Add(supprimes > 0
                    ? $"• {supprimes} cote(s) / texte(s) « ISO » égaré(s) retiré(s) de {vues} vue(s)."
                    : "• Aucune cote ni texte « ISO » égaré hors des isos.");
                if (fait) rapports.Add("• Axes des isos masqués dans toutes les autres vues (et gabarits).");
            }

            // Inserted first so that this warning heads the report.
            if (isos.Count == 0 && !tout)
                rapports.Insert(0, "• La vue active n'est pas une iso 3D : seules les annotations égarées y ont été retirées.");

            TaskDialog.Show("Isométriques", string.Join("\n", rapports));
            return Result.Succeeded;
        }
    }
}
