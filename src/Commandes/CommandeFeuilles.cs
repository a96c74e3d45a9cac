/*
 * Groups iso views by assembly and puts each group on a sheet together with its schedules. Iso 3D
 * views recorded by Stockage are grouped by assembly type name, and drafting views named "ISO - …"
 * form separate schematic groups. Schedules come from the stored iso data, or failing that from
 * schedules whose names match. The groups to process come from the current selection, or from a
 * checklist window when no iso view is selected. A second window collects the sheet settings; then
 * each group gets its own transaction in which Feuilles.Placer fills a new or chosen sheet. A
 * single summary dialog reports each group's outcome, including failures.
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

/// Bouton "Isométriques" : place les vues des isos générées sur une feuille par assemblage,
/// avec leurs nomenclatures.
[Transaction(TransactionMode.Manual)]
public class CommandeFeuilles : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        if (!GardeLicence.Autoriser(data.Application)) return Result.Cancelled;
        UIDocument uiDoc = data.Application.ActiveUIDocument;
        Document doc = uiDoc.Document;

        // Groupes d'isos (un par assemblage), avec leurs nomenclatures déjà enregistrées.
        var groupes = new Dictionary<string, Groupe>();
        // Returns the group already stored under this name or creates it, so several iso views
        // with the same assembly type name end up in one group.
        Groupe GroupeDe(string nom)
        {
            if (!groupes.TryGetValue(nom, out var g)) groupes[nom] = g = new Groupe { Nom = nom };
            return g;
        }

        foreach (View3D v in Stockage.VuesIso(doc))
        {
            DonneesIso donnees = Stockage.Lire(v);
            var asm = doc.GetElement(donnees.Assemblage) as AssemblyInstance;
            // The key is the assembly type name; if the assembly no longer resolves, the view name
            // minus its prefix is used, e.g. "ISO 3D - L12" gives "L12".
            Groupe g = GroupeDe(asm?.AssemblyTypeName ?? v.Name.Replace("ISO 3D - ", ""));
            g.Vues.Add(v);
            // Keeps only ids that still resolve to a ViewSchedule and are not already in the
            // group, which drops deleted schedules and duplicates shared by several views.
            g.Nomenclatures.AddRange(
                donnees.Nomenclatures.Where(id => doc.GetElement(id) is ViewSchedule && !g.Nomenclatures.Contains(id)));
        }

        // Vues schématiques (ISO - ...) rattachées par nom d'assemblage.
        foreach (ViewDrafting v in new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                     .Where(v => !v.IsTemplate && v.Name.StartsWith("ISO - ")))
            GroupeDe(v.Name.Substring(6) + " (schématique)").Vues.Add(v);

        // Groupes sans nomenclature : on les rattache par le NOM de l'assemblage
        // ("X - Nomenclature" / "X - Débit des tubes").
        List<ViewSchedule> schedules =
            new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate).ToList();
        // Schematic groups always reach this loop, since the drafting pass adds views only;
        // stripping their suffix makes "L12 (schématique)" look for "L12 - Nomenclature" and "L12
        // - Débit des tubes".
        foreach (Groupe g in groupes.Values.Where(x => x.Nomenclatures.Count == 0))
        {
            string nomAsm = g.Nom.Replace(" (schématique)", "");
            g.Nomenclatures.AddRange(schedules
                .Where(s => s.Name == nomAsm + " - Nomenclature" ||
                            s.Name == nomAsm + " - Débit des tubes").Select(s => s.Id));
        }

        // Empty only when there is neither a stored iso 3D view nor any drafting view named "ISO -
        // …".
        if (groupes.Count == 0)
        {
            TaskDialog.Show("Isométriques", "Aucune vue iso dans ce projet : génère d'abord les isos.");
            return Result.Cancelled;
        }

        // S'il y a une SÉLECTION de vues iso, on traite ses isos ; sinon on propose la liste.
        List<Groupe> aTraiter = new();
        // Selected ids and view ids are both converted with Compat.Id so they compare as longs; a
        // group is taken if any one of its views is selected.
        HashSet<long> sel = new(uiDoc.Selection.GetElementIds().Select(Compat.Id));
        aTraiter.AddRange(groupes.Values.Where(g => g.Vues.Any(v => sel.Contains(Compat.Id(v.Id)))));

        if (aTraiter.Count == 0)
        {
            // A row counts as done only when every view of the group is already on a sheet; the
            // Groupe itself is the key that comes back through Choisis.
            var fen = new FenetreAssemblages(
                groupes.Values.Select(g => new FenetreAssemblages.Ligne
                {
                    Nom = g.Nom,
                    AUneIso = g.Vues.All(v => Feuilles.SurUneFeuille(doc, v)),
                    Cle = g
                }).ToList(),
                cocherLesPasEncore: true,
                titre: "Feuilles des isos",
                intro: "Coche les isos à mettre sur une feuille",
                stLibelleFaite: "déjà sur une feuille",
                btPasEncore: "Sans feuille seulement",
                avecDesigner: false,
                libelleValider: "Créer les feuilles");
            // Parents the WPF window to Revit's main window; any exception is swallowed and the
            // window simply opens without an owner.
            try { new System.Windows.Interop.WindowInteropHelper(fen).Owner = data.Application.MainWindowHandle; } catch { }
            fen.ShowDialog();
            if (!fen.Valide) return Result.Cancelled;
            aTraiter = fen.Choisis.Cast<Groupe>().ToList();
        }

        // Réglages étendus (contenu des feuilles, nomenclatures).
        Reglages stockes = Reglages.Charger();

        // Cartouches et feuilles existantes proposés dans la fenêtre de génération.
        List<FamilySymbol> cartouches = Feuilles.Cartouches(doc);
        var feuillesExistantes = Feuilles.FeuillesDuProjet(doc);
        // ModeFeuille and PlacerNomenclatures are read from stockes after this window closes.
        FenetreGeneration fenFeuille = new(stockes,
            cartouches.Select(Feuilles.Nom).ToList(),
            feuillesExistantes.Select(x => x.SheetNumber + " - " + x.Name).ToList(), aTraiter[0].Nom, aTraiter.Count,
            vue3D: false, gabarits: Nomenclatures.Gabarits(doc).Select(x => x.Name).ToList(),
            titre: "Feuilles des isos");
        try { new System.Windows.Interop.WindowInteropHelper(fenFeuille).Owner = data.Application.MainWindowHandle; } catch { }
        fenFeuille.ShowDialog();
        if (!fenFeuille.Valide) return Result.Cancelled;
        if (stockes.ModeFeuille == "Aucune") return Result.Cancelled;
        // FeuilleChoisie is an index into feuillesExistantes: 2 selects the third listed sheet,
        // and a negative value means no existing sheet is reused.
        ElementId? feuilleExistanteId = fenFeuille.FeuilleChoisie >= 0
            ? feuillesExistantes[fenFeuille.FeuilleChoisie].Id : null;

        List<string> resultats = new();
        ViewSheet? derniereFeuille = null;
        foreach (Groupe groupe in aTraiter)
        {
            List<string> gerees = new();
            // Only views not yet on a sheet are placed; a fully placed group is skipped unless an
            // existing sheet was chosen, in which case Placer still runs.
            List<View> aPlacer = groupe.Vues.Where(v => !Feuilles.SurUneFeuille(doc, v)).ToList();
            if (aPlacer.Count == 0 && feuilleExistanteId == null) { resultats.Add($"• {groupe.Nom} : déjà sur une feuille, rien à faire."); continue; }

            using Transaction t = new(doc, "Feuille " + groupe.Nom);
            try
            {
                t.Start();
                // The sheet takes the assembly name without the schematic suffix; schedules are
                // passed only when PlacerNomenclatures is set.
                ViewSheet? feuille = Feuilles.Placer(doc, groupe.Nom.Replace(" (schématique)", ""),
                    aPlacer, stockes.PlacerNomenclatures ? groupe.Nomenclatures : new(),
                    stockes, feuilleExistanteId, gerees);
                // A commit that Revit does not complete becomes an exception, so it is reported
                // like any other failure for this group.
                if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("modifications annulées par Revit.");
                if (feuille != null)
                {
                    derniereFeuille = feuille;
                    resultats.Add(CommandeGenerer.Bilan($"{groupe.Nom} → {feuille.SheetNumber} - {feuille.Name}", gerees));
                }
            }
            catch (Exception e)
            {
                // Rolls back only a started transaction, so the loop continues with the next group
                // and nothing partial remains.
                if (t.HasStarted()) t.RollBack();
                resultats.Add($"• {groupe.Nom} : échec — {e.Message}");
            }
        }

        // On ouvre la dernière feuille créée pour voir le résultat.
        if (derniereFeuille != null) uiDoc.ActiveView = derniereFeuille;
        new TaskDialog("Isométriques")
        {
            MainInstruction = "Feuilles",
            MainContent = string.Join("\n", resultats)
        }.Show();
        return Result.Succeeded;
    }

    /// <summary>
    /// One entry per assembly name: the views to place and the ids of the schedules to put beside
    /// them.
    /// </summary>
    private class Groupe
    {
        public string Nom = "";
        public List<View> Vues = new();
        public List<ElementId> Nomenclatures = new();
    }
}
