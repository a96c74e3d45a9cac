/*
 * Gates Revit commands on the licence decision and opens the licence window. Autoriser runs a
 * non-forced check and opens the window when refused, AutoriseSansQuestion answers from a
 * 30-second cache of the local state without network calls, and VerifierEnFond refreshes the
 * stored state on a worker thread at most every ten minutes. Each path that can change the stored
 * state sets _cache to null so the next cached read reloads it.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using IsoTuyauterie.Coeur;
using IsoTuyauterie.Ui;

namespace IsoTuyauterie.Licence;

/// <summary>
/// Licence côté Revit.
/// </summary>
internal static class GardeLicence
{
    private const int VerificationMinutes = 10;

    private static bool _rappelEssai;
    private static DecisionLicence? _cache;
    private static DateTime _cacheQuand;
    private static int _verificationEnCours;
    private static DateTime _derniereVerification;

    /// <summary>
    /// Drops build metadata after '+', so "1.2.3+abc" gives "1.2.3"; an assembly without the
    /// attribute gives an empty string.
    /// </summary>
    private static string Version =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion.Split('+')[0] ?? "";

    public static bool Autoriser(UIApplication app)
    {
        if (!ConfigLicence.Configuree) return true;
        DecisionLicence d = Licence.Verifier(Connecte(), Utilisateur(app), false);
        _cache = null;
        if (d.Autorise)
        {
            // The trial reminder appears once per Revit session, because _rappelEssai is static
            // and never reset.
            if (d.Mode == ModeLicence.Essai && !_rappelEssai)
            {
                _rappelEssai = true;
                TaskDialog.Show("Isométriques", d.Message + "\nBouton « Licence » pour t'abonner ou activer ta clé.");
            }
            return true;
        }
        Fenetre(app);
        // Reads the state again after the dialog closes, so a key activated in the window
        // authorises the command at once.
        return Licence.Etat().Autorise;
    }

    public static bool AutoriseSansQuestion()
    {
        if (!ConfigLicence.Configuree) return true;
        DecisionLicence? d = _cache;
        // Reloads when the cache is older than 30 seconds: a read at 0 s loads, at 20 s reuses, at
        // 31 s loads again.
        if (d == null || (DateTime.UtcNow - _cacheQuand).TotalSeconds > 30) { d = _cache = Licence.Etat(); _cacheQuand = DateTime.UtcNow; }
        return d.Autorise;
    }

    public static void VerifierEnFond(UIApplication app)
    {
        if (!ConfigLicence.Configuree || (DateTime.UtcNow - _derniereVerification).TotalMinutes < VerificationMinutes) return;
        // Exchange returns the old flag, so a second caller sees 1 and leaves while a check runs;
        // the timestamp is set before the task starts, so a failed check also waits ten minutes.
        if (System.Threading.Interlocked.Exchange(ref _verificationEnCours, 1) == 1) return;
        _derniereVerification = DateTime.UtcNow;
        // Login state and user are read on the calling thread so the worker touches no Revit API.
        bool autodeskConnecte = Connecte();
        string autodeskUtilisateur = Utilisateur(app);
        System.Threading.Tasks.Task.Run(() =>
        {
            try { Licence.Verifier(autodeskConnecte, autodeskUtilisateur, false); }
            catch { }
            finally { _cache = null; System.Threading.Interlocked.Exchange(ref _verificationEnCours, 0); }
        });
    }

    public static void Fenetre(UIApplication app)
    {
        FenetreLicence fen = new(
            () => Licence.Etat(),
            () => Licence.Verifier(Connecte(), Utilisateur(app), true),
            Licence.Activer, Licence.Desactiver,
            "",
            "https://editeur.example/#tarifs", Version);
        try
        {
            // Owning the dialog by the Revit main window keeps it above Revit; if this fails the
            // dialog still opens unowned.
            new System.Windows.Interop.WindowInteropHelper(fen).Owner = app.MainWindowHandle;
        }
        catch { }
        fen.ShowDialog();
        _cache = null;
    }

    private static bool Connecte() { try { return Autodesk.Revit.ApplicationServices.Application.IsLoggedIn; } catch { return false; } }
    private static string Utilisateur(UIApplication app) { try { return Autodesk.Revit.ApplicationServices.Application.IsLoggedIn ? app.Application.LoginUserId : ""; } catch { return ""; } }
}

[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.ReadOnly)]
public class CommandeLicence : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
    { GardeLicence.Fenetre(data.Application); return Result.Succeeded; }
}
