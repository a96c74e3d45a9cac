/*
 * Keeps the licence state in a signed local file and refreshes it from the Autodesk App Store
 * entitlement service and the Lemon Squeezy licence API. Charger reads and checks the file and
 * reconciles the trial start with a registry copy, Verifier and Activer query the services and
 * fold replies in through Appliquer, and Enregistrer writes the signed file back. The service
 * helpers return null on network failure, which leaves the stored fields unchanged.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using IsoTuyauterie.Coeur;
using Microsoft.Win32;

namespace IsoTuyauterie.Licence;

/// <summary>Identifiants publics de licence.</summary>
public static class ConfigLicence
{
    public static bool Configuree => true;
    public const string AppStoreAppId = "";
    public const string ProduitsLemonSqueezy = ""; // IDs produit acceptés ; vide = tous
    public const string UrlAppStore = "";
    public const string UrlAchatDirect = "https://editeur.example/#tarifs";
    public const bool EditionSite = true;
}

public static class Licence
{
    /// <summary>
    /// One client shared by every call; requests are waited on synchronously, so the 8-second
    /// timeout bounds how long a caller blocks.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static string Fichier => System.IO.Path.Combine(Reglages.Dossier, "licence.dat");
    private const string CleRegistre = @"Software\VELLAZA\IsoTuyauterie";

    public static DecisionLicence Etat()
    {
        if (!ConfigLicence.Configuree)
            return RegleLicence.Decider(new EtatLicence(), DateTime.UtcNow, false);
        return RegleLicence.Decider(Charger(), DateTime.UtcNow, true);
    }

    /// <summary>Vérifie l'AppStore et la clé directe.</summary>
    public static DecisionLicence Verifier(bool connecteAutodesk, string utilisateurAutodesk, bool forcer = false)
    {
        if (!ConfigLicence.Configuree) return Etat();
        EtatLicence e = Charger();
        DateTime maintenant = DateTime.UtcNow;

        if (!string.IsNullOrWhiteSpace(ConfigLicence.AppStoreAppId) && connecteAutodesk && !string.IsNullOrEmpty(utilisateurAutodesk))
        {
            // Rechecks when forced, when the signed-in user differs from the stored one, or when
            // AReverifier judges the last attempt old enough. The attempt time is stored before
            // the call, so an unreachable service is not retried on every check.
            if (forcer || e.UtilisateurAppStore != utilisateurAutodesk || RegleLicence.AReverifier(e.DerniereTentativeAppStore, maintenant))
            {
                e.DerniereTentativeAppStore = maintenant.Ticks;
                bool? valide = AppStore(utilisateurAutodesk);
                // A null result means the service could not be reached or read; the previous
                // validity and user are kept.
                if (valide != null) { e.AppStoreValide = valide.Value; e.UtilisateurAppStore = utilisateurAutodesk; if (valide.Value) e.DerniereValidationAppStore = maintenant.Ticks; }
            }
        }
        if (!string.IsNullOrWhiteSpace(e.Cle) && (forcer || RegleLicence.AReverifier(e.DerniereTentativeDirecte, maintenant)))
        {
            e.DerniereTentativeDirecte = maintenant.Ticks;
            ReponseLemon? r = Lemon("validate", new() { ["license_key"] = e.Cle, ["instance_id"] = e.Instance });
            if (r != null) Appliquer(e, r, maintenant);
        }
        // Saves even when no reply arrived, so attempt timestamps and a trial start set by Charger
        // persist.
        Enregistrer(e);
        return RegleLicence.Decider(e, maintenant, true);
    }

    public static string Activer(string cle)
    {
        cle = (cle ?? "").Trim();
        if (cle.Length < 8) return "Clé de licence invalide.";
        ReponseLemon? r = Lemon("activate", new() { ["license_key"] = cle, ["instance_name"] = Environment.MachineName + " - " + Environment.UserName });
        if (r == null) return "Impossible de joindre le serveur de licences : vérifie la connexion Internet.";
        // A reply with neither flag set is a refusal; its error text is shown when present.
        if (!r.activated && !r.valid) return "Activation refusée : " + (r.error ?? "clé inconnue ou nombre de postes atteint.");
        EtatLicence e = Charger();
        e.Cle = cle; e.Instance = r.instance?.id ?? "";
        Appliquer(e, r, DateTime.UtcNow);
        Enregistrer(e);
        // The server can accept a key yet leave DirecteValide false, for example when its status
        // is expired or the product is not accepted.
        return e.DirecteValide ? "Licence activée sur ce poste. Merci !" : "Clé reconnue mais abonnement inactif : " + (r.error ?? r.license_key?.status);
    }

    public static string Desactiver()
    {
        EtatLicence e = Charger();
        if (string.IsNullOrWhiteSpace(e.Cle)) return "Aucune clé activée sur ce poste.";
        // On network failure the key and instance stay stored, so deactivation can be retried.
        if (Lemon("deactivate", new() { ["license_key"] = e.Cle, ["instance_id"] = e.Instance }) == null)
            return "Impossible de joindre le serveur de licences : vérifie la connexion Internet.";
        // Only the direct-key fields are cleared; the trial start and App Store fields keep their
        // values.
        e.Cle = ""; e.Instance = ""; e.DirecteValide = false; e.DerniereValidationDirecte = 0; e.Client = ""; e.ExpirationDirecte = 0;
        Enregistrer(e);
        return "Poste libéré : la clé peut être activée sur un autre ordinateur.";
    }

    private static void Appliquer(EtatLicence e, ReponseLemon rep, DateTime maintenant)
    {
        string statut = rep.license_key?.status ?? "";
        bool produitOk = ProduitAccepte(rep.meta?.product_id ?? 0);
        // Valid only when the server reports valid or activated, the status is neither expired nor
        // disabled, and the product passes ProduitAccepte; a reply without meta is checked as
        // product 0.
        e.DirecteValide = (rep.valid || rep.activated) && statut != "expired" && statut != "disabled" && produitOk;
        if (e.DirecteValide) e.DerniereValidationDirecte = maintenant.Ticks;
        // A reply without a customer name keeps the name already stored.
        e.Client = rep.meta?.customer_name ?? e.Client;
        // Read as UTC; a missing or unreadable expiry stores 0.
        e.ExpirationDirecte = DateTime.TryParse(rep.license_key?.expires_at, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d)
            ? d.Ticks : 0;
    }

    private static bool ProduitAccepte(long produit)
    {
        // Ids may be split by commas, semicolons or spaces: "12, 34" gives 12 and 34, so product
        // 34 passes and 0 fails; an empty list accepts every product.
        string[] ids = (ConfigLicence.ProduitsLemonSqueezy ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return ids.Length == 0 || ids.Contains(produit.ToString());
    }

    // -------- Autodesk App Store ----------
    [DataContract] private class ReponseAppStore { [DataMember] public string UserId; [DataMember] public string AppId; [DataMember] public bool IsValid; [DataMember] public string Message; }

    private static bool? AppStore(string utilisateur)
    {
        try
        {
            string url = "https://apps.exchange.autodesk.com/webservices/checkentitlement"
                       + "?userid=" + Uri.EscapeDataString(utilisateur) + "&appid=" + Uri.EscapeDataString(ConfigLicence.AppStoreAppId);
            string json = Http.GetStringAsync(url).GetAwaiter().GetResult();
            using MemoryStream ms = new(Encoding.UTF8.GetBytes(json));
            // Only IsValid is used; any exception, including a timeout or malformed JSON, yields
            // null.
            return ((ReponseAppStore)new DataContractJsonSerializer(typeof(ReponseAppStore)).ReadObject(ms)).IsValid;
        }
        catch { return null; } // réseau coupé : on ne touche pas à l'état précédent
    }

    // -------- Lemon Squeezy ----------
    [DataContract] private class CleLemon { [DataMember] public string status; [DataMember] public string expires_at; }
    [DataContract] private class InstanceLemon { [DataMember] public string id; }
    [DataContract] private class MetaLemon { [DataMember] public long product_id; [DataMember] public string customer_name; }
    [DataContract]
    private class ReponseLemon
    {
        [DataMember] public bool valid;
        [DataMember] public bool activated;
        [DataMember] public string error;
        [DataMember] public CleLemon license_key;
        [DataMember] public InstanceLemon instance;
        [DataMember] public MetaLemon meta;
    }

    private static ReponseLemon? Lemon(string action, Dictionary<string, string> champs)
    {
        try
        {
            HttpRequestMessage rq = new(HttpMethod.Post, "https://api.lemonsqueezy.com/v1/licenses/" + action);
            // Empty values are dropped, so a validate call with no stored instance sends only the
            // key.
            rq.Content = new FormUrlEncodedContent(champs.Where(kv => !string.IsNullOrEmpty(kv.Value)));
            rq.Headers.Accept.ParseAdd("application/json");
            // The body is parsed whatever the HTTP status, so refusals reach callers through the
            // error and valid fields.
            string json = Http.SendAsync(rq).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using MemoryStream ms = new(Encoding.UTF8.GetBytes(json));
            return (ReponseLemon)new DataContractJsonSerializer(typeof(ReponseLemon)).ReadObject(ms);
        }
        catch { return null; }
    }

    // -------- Stockage local signé ----------
    private static byte[] CleSignature()
    {
        using SHA256 sha = SHA256.Create();
        // The signing key depends on machine and user names, so a file copied to another machine
        // or account fails the check in Charger.
        return sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName + "|IsoTuyauterie-licence-v1"));
    }
    private static string Signer(string texte)
    {
        using HMACSHA256 h = new(CleSignature());
        return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(texte)));
    }

    public static EtatLicence Charger()
    {
        EtatLicence? e = null;
        try
        {
            if (File.Exists(Fichier))
            {
                string[] l = File.ReadAllLines(Fichier);
                // Line one is base64 JSON and line two its HMAC; a missing line, a mismatch or a
                // parse error falls back to a fresh state.
                if (l.Length >= 2 && Signer(l[0]) == l[1])
                    using (MemoryStream ms = new(Convert.FromBase64String(l[0])))
                        e = (EtatLicence)new DataContractJsonSerializer(typeof(EtatLicence)).ReadObject(ms);
            }
        }
        catch { e = null; }
        e ??= new EtatLicence();

        long registre = LireRegistre();
        // The trial anchor is the earliest positive value of file and registry: file 500 and
        // registry 300 give 300, which goes into the state; zero in both starts the trial now and
        // writes it to the registry.
        long ancre = new[] { e.DebutEssai, registre }.Where(x => x > 0).DefaultIfEmpty(0).Min();
        if (ancre == 0) ancre = DateTime.UtcNow.Ticks;
        if (e.DebutEssai != ancre) e.DebutEssai = ancre;
        if (registre != ancre) EcrireRegistre(ancre);
        return e;
    }

    private static void Enregistrer(EtatLicence e)
    {
        try
        {
            // Creates the folder first; any write error is swallowed and the caller is not told.
            Directory.CreateDirectory(Reglages.Dossier);
            using (MemoryStream ms = new())
            {
                new DataContractJsonSerializer(typeof(EtatLicence)).WriteObject(ms, e);
                string b = Convert.ToBase64String(ms.ToArray());
                File.WriteAllLines(Fichier, new[] { b, Signer(b) });
            }
        }
        catch { }
    }

    private static long LireRegistre()
    {
        try
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(CleRegistre);
            string? v = k?.GetValue("E") as string;
            // The value is stored XOR-ed with a fixed mask; a missing or unparseable value reads
            // as 0, which Charger treats as no anchor.
            return v != null && long.TryParse(v, out long t) ? t ^ 0x5A5A5A5A5AL : 0;
        }
        catch { return 0; }
    }

    private static void EcrireRegistre(long ticks)
    {
        try { using RegistryKey? k = Registry.CurrentUser.CreateSubKey(CleRegistre); k?.SetValue("E", (ticks ^ 0x5A5A5A5A5AL).ToString()); }
        catch { }
    }
}
