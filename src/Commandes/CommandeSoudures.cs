/*
 * Toggles the weld-points setting, saves it and refreshes the ribbon button; the change shows only
 * at the next generation or update.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IsoTuyauterie
{
    /// <summary>
    /// ReadOnly fits because only the saved settings change, not the model.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CommandeSoudures : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var r = IsoTuyauterie.Coeur.Reglages.Charger();
            r.Soudures = !r.Soudures;
            r.Enregistrer();
            App.MajBoutonSoudures(r.Soudures);
            TaskDialog.Show("Isométriques", r.Soudures
                ? "Points de soudure activés : ils apparaîtront à la prochaine génération ou mise à jour (bouton « Mettre à jour » depuis la vue iso)."
                : "Points de soudure désactivés : ils disparaîtront à la prochaine génération ou mise à jour.");
            return Result.Succeeded;
        }
    }
}
