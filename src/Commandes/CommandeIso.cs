/*
 * Defines the two generation commands. Both inherit CommandeGenerer and use manual transactions,
 * and they differ only in the En3D flag each returns.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IsoTuyauterie.Coeur;
using IsoTuyauterie.Licence;
using IsoTuyauterie.Revit;

namespace IsoTuyauterie
{
    // ============================================================
    //  Commandes
    // ============================================================
    [TransactionAttribute(TransactionMode.Manual)]
    public class CommandeIso3D : CommandeGenerer
    {
        /// <summary>
        /// The only difference from CommandeSchema, which returns false.
        /// </summary>
        protected override bool En3D => true;
    }

    [TransactionAttribute(TransactionMode.Manual)]
    public class CommandeSchema : CommandeGenerer
    {
        protected override bool En3D => false;
    }
}
