/*
 * Lets the user choose which iso 3D views to recompute: the active view if it is an iso, the views
 * selected in the browser (directly or through their assembly), a checklist, or all of them.
 * MiseAJour.Executer first makes sure the iso annotation families exist when assembly views are
 * enabled. It then regenerates each view in place in its own transaction and collects one summary
 * line per view. The button always passes forcer true, so even unchanged views are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IsoTuyauterie.Coeur;
using IsoTuyauterie.Licence;
using IsoTuyauterie.Revit;
using IsoTuyauterie.Ui;

namespace IsoTuyauterie;

/// Bouton "Mettre à jour" : recalcule les isos. Propose le choix : vue active, sélection
/// (vue ou assemblage dans l'arborescence), ou toutes les isos du projet.
[Transaction(TransactionMode.Manual)]
public class CommandeMiseAJour : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        if (!GardeLicence.Autoriser(data.Application)) return Result.Cancelled;
        UIDocument uiDoc = data.Application.ActiveUIDocument;
        Document doc = uiDoc.Document;

        var existantes = Stockage.VuesIso(doc).ToList();
        if (existantes.Count == 0)
        {
            TaskDialog.Show("Isométriques", "Aucune vue iso 3D dans ce projet.");
            return Result.Cancelled;
        }

        View3D? actuelle = uiDoc.ActiveView as View3D;
        // The active view counts as an iso only if it is 3D and carries stored iso data; otherwise
        // the first link is not offered.
        bool actuelleEstUneIso = actuelle != null && Stockage.Lire(actuelle) != null;
        HashSet<long> sel = new(uiDoc.Selection.GetElementIds().Select(Compat.Id));
        // Selected views contribute their associated assembly id, with invalid ids dropped, so an
        // iso matches through its stored assembly even when the iso view itself is not selected.
        HashSet<long> asmSel = new(uiDoc.Selection.GetElementIds().Select(doc.GetElement).OfType<View>()
            .Select(v => v.AssociatedAssemblyInstanceId).Where(id => id != null && id != ElementId.InvalidElementId)
            .Select(Compat.Id));
        List<View3D> choix = existantes.Where(v => sel.Contains(Compat.Id(v.Id))
            || asmSel.Contains(Compat.Id(Stockage.Lire(v).Assemblage))).ToList();

        TaskDialog dlg = new("Isométriques")
        {
            MainInstruction = "Mettre à jour les isos",
            MainContent = "Axes, cotes, annotations et nomenclatures (avec leurs gabarits) sont recalculés ; chaque vue garde sa place sur la feuille.",
            CommonButtons = TaskDialogCommonButtons.Cancel
        };
        // CommandLink1 exists only in this case, which is why actuelle can be dereferenced when
        // that link is returned.
        if (actuelleEstUneIso)
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                "Vue active seulement (« " + actuelle!.Name + " »)");
        dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
            choix.Count > 0 ? $"Sélection ({choix.Count} vue(s) choisie(s) dans l'arborescence)" : "Sélection…",
            choix.Count > 0
                ? string.Join(", ", choix.Take(4).Select(v => v.Name)) + (choix.Count > 4 ? "…" : "")
                : "Coche les isos à mettre à jour dans une liste.");
        dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, $"Toutes les isos du projet ({existantes.Count})");
        TaskDialogResult rep = dlg.Show();

        List<View3D> aChanger;
        // Cancel, or closing the dialog, returns none of the three links and falls through to
        // Cancelled.
        if (rep == TaskDialogResult.CommandLink1)
            aChanger = new() { actuelle! };
        else if (rep == TaskDialogResult.CommandLink3)
            aChanger = existantes;
        else if (rep == TaskDialogResult.CommandLink2)
        {
            aChanger = choix;
            // The checklist appears only when nothing could be resolved from the selection.
            if (aChanger.Count == 0)
            {
                var fen = new FenetreAssemblages(
                    existantes.Select(v => new FenetreAssemblages.Ligne
                    {
                        Nom = v.Name,
                        AUneIso = !Iso3D.AChange(doc, v, out _),   // à jour → déjà "fait"
                        Cle = v
                    }).ToList(),
                    cocherLesPasEncore: true,                      // par défaut : modifiées seulement
                    titre: "Mettre à jour les isos",
                    intro: "Coche les isos à mettre à jour",
                    stLibelleFaite: "à jour",
                    btPasEncore: "Modifiées seulement",
                    avecDesigner: false,
                    libelleValider: "Mettre à jour");
                try { new System.Windows.Interop.WindowInteropHelper(fen).Owner = data.Application.MainWindowHandle; } catch { }
                fen.ShowDialog();
                if (!fen.Valide) return Result.Cancelled;
                aChanger = fen.Choisis.Cast<View3D>().ToList();
            }
        }
        else return Result.Cancelled;

        // forcer true rebuilds each chosen view even when AChange reports no change.
        TaskDialog.Show("Isométriques", MiseAJour.Executer(doc, aChanger, forcer: true));
        return Result.Succeeded;
    }
}

/// Met à jour une liste d'isos (une transaction chacune).
internal static class MiseAJour
{
    public static string Executer(Document doc, IEnumerable<View3D> vues, bool forcer)
    {
        Reglages reglages = Reglages.Charger();
        List<string> resultats = new();
        // Familles annotation isos (axes, ID) : recréées si absentes (ex. modèle sans iso).
        List<string> gerees = new();
        // The family check runs outside the per-view transactions; any messages it adds to gerees
        // come first in the summary.
        if (reglages.VueAssemblage) FamillesIso.Assurer(doc, gerees);
        resultats.AddRange(gerees.Select(a => "• " + a));
        foreach (View3D v in vues)
        {
            // AChange also returns the view's assembly; a null assembly means it was deleted or
            // disassembled, and the view is skipped without opening a transaction.
            bool change = Iso3D.AChange(doc, v, out AssemblyInstance? asm);
            if (asm == null) { resultats.Add($"• {v.Name} : assemblage introuvable (supprimé ou démonté)."); continue; }
            if (!change && !forcer) { resultats.Add($"• {v.Name} : à jour."); continue; }
            List<string> details = new();
            using Transaction t = new(doc, "Mise à jour " + v.Name);
            try
            {
                t.Start();
                // The existing view v is passed, so it is regenerated in place rather than
                // replaced.
                Iso3D.Generer(doc, asm, reglages, v, details, -1, null);
                if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("modifications annulées par Revit.");
                resultats.Add(CommandeGenerer.Bilan(v.Name + " (mise à jour)", details));
            }
            catch (Exception e)
            {
                // Rolling back keeps a failed view from leaving partial changes, while the
                // remaining views are still processed.
                if (t.HasStarted()) t.RollBack();
                resultats.Add($"• {v.Name} : échec — {e.Message}");
            }
        }
        // One line per entry: family messages first, then one line per view in input order.
        return string.Join("\n", resultats);
    }
}
