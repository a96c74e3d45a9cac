/*
 * Places an assembly's views and schedules on a Revit sheet. It reuses an existing sheet or
 * creates one with a chosen title block, a free number and a name built from templates. Placer
 * drives the flow: it resolves the sheet, measures the usable area in millimetres, stacks
 * schedules down the right edge, then spreads the views across the width left over. Errors on
 * single items are added to the caller's alert list and do not stop the placement. Element
 * creation requires an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace IsoTuyauterie.Revit;

internal static class Feuilles
{
    /// <summary>
    /// Revit stores lengths in feet, so internal × 304.8 gives millimetres and millimetres / 304.8
    /// give internal units.
    /// </summary>
    private const double Mm = 304.8;

    /// <summary>
    /// Sorting by the "family : type" label makes the fallback in Cartouche the alphabetically
    /// first title block.
    /// </summary>
    public static List<FamilySymbol> Cartouches(Document doc) =>
        new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
            .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().OrderBy(Nom).ToList();

    public static string Nom(FamilySymbol t) => t.FamilyName + " : " + t.Name;

    /// <summary>
    /// Placeholder sheets are left out, so NumeroLibre checks new numbers only against real sheets.
    /// </summary>
    public static List<ViewSheet> FeuillesDuProjet(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(f => !f.IsPlaceholder).OrderBy(f => f.SheetNumber).ToList();

    // Modèle : "{nom}" est remplacé par le nom de la construction.
    public static string Remplir(string modele, string nom) =>
        Nettoyer((modele ?? "").Replace("{nom}", nom ?? ""));

    // Les caractères interdits pour un numéro/nom de feuille sont retirés : un caractère
    // reçu bloquait tout Commit (feuille non créée, utilisée, nomenclature orpheline).
    private static string Nettoyer(string s)
    {
        const string interdits = "{}[]|;<>?`~\\:";
        // Example: the template "ISO:{nom}" with the name "A1" becomes "ISO:A1", and this step
        // turns it into "ISOA1".
        foreach (char c in interdits) s = s.Replace(c.ToString(), "");
        return s.Trim();
    }

    private static FamilySymbol Cartouche(Document doc, string choix)
    {
        var tous = Cartouches(doc);
        if (tous.Count == 0) return null;
        // Matching goes in order: exact label, then a case-insensitive substring, then the first
        // title block. The method returns null only when the project has no title blocks.
        return tous.FirstOrDefault(t => Nom(t) == choix)
               ?? tous.FirstOrDefault(t => !string.IsNullOrEmpty(choix)
                       && Nom(t).IndexOf(choix, StringComparison.OrdinalIgnoreCase) >= 0)
               ?? tous[0];
    }

    // Un numéro de feuille déjà pris est refusé par Revit : on prend le premier numéro
    // libre en ajoutant un suffixe si besoin.
    private static string NumeroLibre(Document doc, string numero)
    {
        if (string.IsNullOrWhiteSpace(numero)) numero = "ISO";
        var pris = new HashSet<string>(FeuillesDuProjet(doc).Select(f => f.SheetNumber),
                                       StringComparer.OrdinalIgnoreCase);
        string candidat = numero;
        // The suffix starts at 2 and the comparison ignores case. Example: if "ISO" and "iso-2"
        // are taken, the result is "ISO-3".
        for (int i = 2; pris.Contains(candidat); i++) candidat = $"{numero}-{i}";
        return candidat;
    }

    public static ViewSheet Placer(Document doc, string nomAssemblage,
                                   IList<View> vues, IList<ElementId> nomenclatures,
                                   Coeur.Reglages r, ElementId feuilleExistante,
                                   List<string> alertes)
    {
        // In "Existante" mode, a null or unresolved id gives no sheet, so a new one is created
        // below.
        if (r.ModeFeuille == "Aucune") return null;

        ViewSheet feuille = null;
        if (r.ModeFeuille == "Existante")
            feuille = doc.GetElement(feuilleExistante ?? ElementId.InvalidElementId) as ViewSheet;

        if (feuille == null)
        {
            var cartouche = Cartouche(doc, r.Cartouche);
            // An invalid id creates a sheet with no title block.
            feuille = ViewSheet.Create(doc, cartouche?.Id ?? ElementId.InvalidElementId);
            feuille.SheetNumber = NumeroLibre(doc, Remplir(r.ModeleNumero, nomAssemblage));
            // If the name is refused, the sheet keeps the name Revit gave it.
            try { feuille.Name = Remplir(r.ModeleNomFeuille, nomAssemblage); } catch { }
            if (cartouche == null)
                alertes.Add("Aucun cartouche dans le projet : feuille créée sans cartouche.");
        }
        // Regenerating makes the title block and its bounding box readable for the collectors
        // below.
        doc.Regenerate();

        // Zone utile de la feuille : intérieur du cartouche s'il y en a un.
        var cart = new FilteredElementCollector(doc, feuille.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
        var bb = cart?.get_BoundingBox(feuille);
        // With no title block, a 420 × 297 mm area from the origin is used. After the 12 mm
        // margins, the usable area is 12–408 mm by 12–285 mm.
        double gMin = (bb?.Min.X ?? 0) * Mm + 12, bMin = (bb?.Min.Y ?? 0) * Mm + 12;
        double dMax = (bb?.Max.X ?? 420.0 / Mm) * Mm - 12, hMax = (bb?.Max.Y ?? 297.0 / Mm) * Mm - 12;

        // Curseurs où est placée la prochaine nomenclature : elle démarre sous la
        // précédente au lieu de toutes se superposer au même point.
        double droite = dMax, haut = hMax;

        if (r.PlacerNomenclatures)
        {
            // Schedules already on a reused sheet are skipped so they are not placed twice. Ids
            // that are not schedules are also skipped.
            var deja = new FilteredElementCollector(doc, feuille.Id).OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>().Select(s => s.ScheduleId).ToList();
            foreach (ElementId id in nomenclatures.Where(id =>
                         doc.GetElement(id) is ViewSchedule && !deja.Contains(id)))
            {
                try
                {
                    var ssi = ScheduleSheetInstance.Create(doc, feuille.Id, id,
                                                            new XYZ(dMax / Mm, haut / Mm, 0));
                    // Regenerating is needed before the instance's bounding box matches where it
                    // was placed.
                    doc.Regenerate();
                    var box = ssi.get_BoundingBox(feuille);
                    if (box != null)
                    {
                        // Coin haut-droit sur la zone utile, pile : le bord de droite de la
                        // nomenclature doit rester dans la feuille même si elle est large.
                        ElementTransformUtils.MoveElement(doc, ssi.Id,
                            new XYZ(dMax / Mm - box.Max.X, haut / Mm - box.Max.Y, 0));
                        // droite tracks the left edge of the widest schedule. Example: with dMax
                        // at 408 and a 150 mm wide schedule, droite becomes 258.
                        droite = Math.Min(droite, dMax - (box.Max.X - box.Min.X) * Mm);
                        // The next schedule starts 8 mm below this one.
                        haut -= (box.Max.Y - box.Min.Y) * Mm + 8;
                    }
                }
                catch (Exception ex) { alertes.Add("Nomenclature non posée sur la feuille : " + ex.Message); }
            }
        }

        // Views get at least 60 mm of width even when the schedules fill the sheet. Example: with
        // gMin at 12 and droite at 258, gauche is 248.
        double gauche = Math.Max(gMin + 60, droite - 10);
        var place = vues.Where(v => v != null).ToList();
        for (int i = 0; i < place.Count; i++)
        {
            var v = place[i];
            if (!Viewport.CanAddViewToSheet(doc, feuille.Id, v.Id))
                { alertes.Add($"« {v.Name} » est déjà sur une autre feuille : non posée sur « {feuille.SheetNumber} »."); continue; }
            // Each view is centred in an equal slot. Skipped views still count, so their slot
            // stays empty. Example: three views across 12–248 are centred at 51.3, 130 and 208.7
            // mm.
            double x = (gauche - gMin) / place.Count * (i + 0.5) + gMin;
            var centre = new XYZ(x / Mm, (hMax + bMin) / 2 / Mm, 0);
            try { Viewport.Create(doc, feuille.Id, v.Id, centre); }
            catch (Exception ex) { alertes.Add($"« {v.Name} » non posée sur la feuille : {ex.Message}"); }
        }
        return feuille;
    }

    /// <summary>
    /// Returns true when any viewport in the document shows this view.
    /// </summary>
    public static bool SurUneFeuille(Document doc, View v) =>
        new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
            .Any(vp => vp.ViewId == v.Id);
}
