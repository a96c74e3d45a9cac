/*
 * External event handler that updates the 3D iso whose id is in Vue and shows MiseAJour's report;
 * it stops silently if there is no document, no matching view, or no licence.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IsoTuyauterie
{
    public class EvenementMiseAJour : IExternalEventHandler
    {
        public ElementId Vue;

        public void Execute(UIApplication app)
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc == null || !(doc.GetElement(Vue) is View3D v)) return;
            if (!IsoTuyauterie.Licence.GardeLicence.Autoriser(app)) return;
            TaskDialog.Show("Isométriques", MiseAJour.Executer(doc, new[] { v }, true));
        }

        public string GetName() => "Mise à jour d'isométrique";
    }
}
