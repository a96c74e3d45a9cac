/*
 * Exports isometric views of the active Revit project to DWG and PDF, in an "ISO" folder next to
 * the project file or under My Documents when the project has never been saved. Candidates are
 * non-template drafting views or sheets named "ISO - …", plus 3D views for which Stockage.Lire
 * returns a value, sorted by name. When the active view is a sheet or a candidate, the user picks
 * it alone or all candidates; otherwise every candidate is exported without asking. Each view is
 * exported to DWG, then PDF, under one base name; failures are collected per format and listed in
 * the final dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IsoTuyauterie.Revit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IsoTuyauterie
{
    [Transaction(TransactionMode.Manual)]
    public class CommandeExporter : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The licence check comes first: on refusal nothing is read, exported or written.
            if (!Licence.GardeLicence.Autoriser(data.Application)) return Result.Cancelled;
            UIDocument ui = data.Application.ActiveUIDocument;
            Document doc = ui.Document;

            // Vues exportables du projet : vues « ISO - … » ou isométriques 3D
            var isos = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && ((v is ViewDrafting || v is ViewSheet) && v.Name.StartsWith("ISO - ")
                                              || v is View3D && IsoTuyauterie.Revit.Stockage.Lire(v) != null))
                .OrderBy(v => v.Name)
                .ToList();

            View active = ui.ActiveView;
            List<View> aExporter;
            // Any sheet qualifies here, even one without the "ISO - " prefix, so it can be
            // exported even when no candidate exists.
            if (active is ViewSheet || isos.Any(v => v.Id == active.Id))
            {
                // On est déjà sur une isométrique : on propose la vue active ou tout exporter
                aExporter = new List<View> { active };
                // The choice is offered only with two or more candidates; with one or none, only
                // the active view is exported.
                if (isos.Count > 1)
                {
                    var choix = new TaskDialog("Isométriques")
                    {
                        MainInstruction = "Que faut-il exporter ?",
                        CommonButtons = TaskDialogCommonButtons.Cancel
                    };
                    choix.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "La vue active", active.Name);
                    choix.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, $"Toutes les isométriques ({isos.Count})");
                    var r = choix.Show();
                    // Closing the dialog or pressing Cancel returns neither link and ends with
                    // Cancelled.
                    if (r == TaskDialogResult.CommandLink2) aExporter = isos;
                    else if (r != TaskDialogResult.CommandLink1) return Result.Cancelled;
                }
            }
            else if (isos.Count > 0)
            {
                aExporter = isos;
            }
            else
            {
                TaskDialog.Show("Isométriques", "Aucune vue « ISO - … » dans le projet : génère d'abord une isométrique.");
                return Result.Cancelled;
            }

            // An unsaved project has an empty PathName, hence the My Documents fallback.
            string dossier = string.IsNullOrEmpty(doc.PathName)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ISO")
                : Path.Combine(Path.GetDirectoryName(doc.PathName), "ISO");
            // CreateDirectory does nothing when the folder already exists, so re-running the
            // export reuses it.
            Directory.CreateDirectory(dossier);

            var erreurs = new List<string>();
            foreach (var vue in aExporter)
            {
                // The same base name serves DWG and PDF, so both files of a view share it.
                string nom = IsoTuyauterie.CommandeGenerer.Fichier(vue.Name);
                // DWG
                try
                {
                    var opts = new DWGExportOptions { MergedViews = true };
                    // Each format has its own try block: a DWG failure is recorded and the PDF is
                    // still attempted.
                    doc.Export(dossier, nom, new List<ElementId> { vue.Id }, opts);
                }
                catch (Exception ex) { erreurs.Add("DWG " + vue.Name + " : " + ex.Message); }
                // PDF
                try
                {
                    var opts = new PDFExportOptions
                    {
                        FileName = nom,
                        Combine = true,
                        HideCropBoundaries = true,
                        HideScopeBoxes = true
                    };
                    // Sheets keep their own paper format at 100 % zoom; other views are fitted
                    // onto landscape A3.
                    if (vue is ViewSheet)
                    {
                        // Feuille : format de la feuille, à l'échelle 100 %
                        opts.PaperFormat = ExportPaperFormat.Default;
                        opts.ZoomType = ZoomType.Zoom;
                        opts.ZoomPercentage = 100;
                    }
                    else
                    {
                        // Isométrique : format A3 paysage, l'iso remplit la page
                        opts.PaperFormat = ExportPaperFormat.ISO_A3_420x297mm;
                        opts.PaperOrientation = PageOrientationType.Landscape;
                        opts.ZoomType = ZoomType.FitToPage;
                    }
                    // This overload takes no name argument; the file name comes from FileName in
                    // the options.
                    doc.Export(dossier, new List<ElementId> { vue.Id }, opts);
                }
                catch (Exception ex) { erreurs.Add("PDF " + vue.Name + " : " + ex.Message); }
            }

            // The path is quoted so that folders with spaces open correctly; a launch failure is
            // ignored.
            try { Process.Start("explorer.exe", "\"" + dossier + "\""); } catch { }
            // The count is the number of views attempted, including those listed under problems.
            string msg = $"{aExporter.Count} vue(s) exportée(s) en PDF et DWG dans :\n{dossier}"
                         + (erreurs.Count > 0 ? "\n\nProblèmes :\n" + string.Join("\n", erreurs) : "");
            TaskDialog.Show("Isométriques", msg);
            return Result.Succeeded;
        }
    }
}
