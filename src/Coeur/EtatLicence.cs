/*
 * Holds the licence state kept on the workstation and decides from it, at a given UTC instant,
 * whether the program may be used. EtatLicence stores the key, flags and tick timestamps for three
 * sources: a direct server licence, an Autodesk App Store subscription and a free trial.
 * RegleLicence.Decider reads that state and returns a DecisionLicence with the mode, the remaining
 * trial days and a message. AReverifier tells a caller whether a new check is due, based on the
 * last attempt. Every timestamp is a DateTime tick count read as UTC, and zero means it never
 * happened.
 */
using System;
using System.Runtime.Serialization;

namespace IsoTuyauterie.Coeur
{
    /// <summary>État de la licence, mémorisé sur le poste pour fonctionner sans réseau quelque temps.</summary>
    [DataContract]
    public class EtatLicence
    {
        // Serveur direct
        [DataMember(Order = 0)] public string Cle = "";
        [DataMember(Order = 1)] public string Instance = "";          // jeton propre à ce poste
        /// <summary>
        /// Decider honours this flag only while DerniereValidationDirecte is at most ToleranceJours
        /// old and ExpirationDirecte has not passed.
        /// </summary>
        [DataMember(Order = 2)] public bool DirecteValide;
        [DataMember(Order = 3)] public long DerniereValidationDirecte; // dernière réponse « active »
        [DataMember(Order = 4)] public long DerniereTentativeDirecte;  // dernier essai, même infructueux
        [DataMember(Order = 5)] public string Client = "";            // nom ou société sur la licence
        /// <summary>
        /// A value of zero or less means there is no expiry date, so the direct licence is never
        /// treated as expired.
        /// </summary>
        [DataMember(Order = 6)] public long ExpirationDirecte;

        // App Store Autodesk
        [DataMember(Order = 10)] public bool AppStoreValide;
        [DataMember(Order = 11)] public long DerniereValidationAppStore;
        [DataMember(Order = 12)] public long DerniereTentativeAppStore;
        [DataMember(Order = 13)] public string UtilisateurAppStore = "";

        // Essai gratuit
        [DataMember(Order = 20)] public long DebutEssai;
    }

    public class DecisionLicence
    {
        public bool Autorise;
        public ModeLicence Mode;
        public int JoursRestants;
        public string Message = "";
    }

    public static class RegleLicence
    {
        public const int EssaiJours = 3;

        /// <summary>Validation au-delà de laquelle une licence non revérifiée est considérée périmée.</summary>
        public const int ToleranceJours = 15;
        /// <summary>
        /// This is measured from the last attempt, whether or not that attempt succeeded, so a
        /// failing server is not retried more often than this.
        /// </summary>
        public const int ReverifierHeures = 12;

        public static bool AReverifier(long derniereTentative, DateTime maintenantUtc)
        {
            // Zero or less means no attempt has been recorded, so a check is due at once.
            if (derniereTentative <= 0)
                return true;
            return (maintenantUtc - new DateTime(derniereTentative, DateTimeKind.Utc)).TotalHours
                >= ReverifierHeures;
        }

        public static DecisionLicence Decider(EtatLicence e, DateTime maintenantUtc, bool configuree)
        {
            // Without configuration, the call is allowed before any stored state is looked at.
            if (!configuree)
            {
                return new DecisionLicence
                {
                    Autorise = true,
                    Mode = ModeLicence.NonConfiguree,
                    Message = "Licence non configurée (version de développement)."
                };
            }

            // A validation counts only if it exists and is at most 15 days old. For example, one
            // made 15.5 days ago fails, and a tick of zero always fails.
            bool Recent(long ticks)
                => ticks > 0 && (maintenantUtc - new DateTime(ticks, DateTimeKind.Utc)).TotalDays
                   <= ToleranceJours;

            // The App Store is tried first, so it wins over a direct licence or a trial. Only its
            // freshness is checked, because it has no expiry field.
            if (e.AppStoreValide && Recent(e.DerniereValidationAppStore))
            {
                return new DecisionLicence
                {
                    Autorise = true,
                    Mode = ModeLicence.AppStore,
                    Message = "Abonnement Autodesk App Store actif."
                };
            }

            // The comparison is strict, so at the exact expiry instant the licence still counts.
            bool expireeDirecte = e.ExpirationDirecte > 0
                && maintenantUtc > new DateTime(e.ExpirationDirecte, DateTimeKind.Utc);

            if (e.DirecteValide && !expireeDirecte && Recent(e.DerniereValidationDirecte))
            {
                return new DecisionLicence
                {
                    Autorise = true,
                    Mode = ModeLicence.Directe,
                    Message = "Abonnement actif"
                        + (string.IsNullOrEmpty(e.Client) ? "" : " (" + e.Client + ")") + "."
                };
            }

            if (e.DebutEssai > 0)
            {
                // Ceiling rounds a partial day up. A trial started 2.5 days ago has 0.5 days left
                // and reports 1. Once the end is reached the value is zero or less, and the trial
                // branch is skipped.
                int restants = (int)Math.Ceiling(
                    (new DateTime(e.DebutEssai, DateTimeKind.Utc).AddDays(EssaiJours) - maintenantUtc)
                        .TotalDays);
                if (restants > 0)
                {
                    return new DecisionLicence
                    {
                        Autorise = true,
                        Mode = ModeLicence.Essai,
                        JoursRestants = restants,
                        Message = $"Essai gratuit : {restants} jour(s) restant(s)."
                    };
                }
            }

            // A direct licence flagged valid but not validated recently gets the reconnect
            // message, even if it has also expired. After that comes expiry, then the end of the
            // trial.
            string raison = e.DirecteValide && !Recent(e.DerniereValidationDirecte)
                ? $"Licence non vérifiée depuis plus de {ToleranceJours} jours : connecte-toi à Internet."
                : expireeDirecte ? "Abonnement expiré." : "Période d'essai terminée.";

            return new DecisionLicence { Autorise = false, Mode = ModeLicence.Expiree, Message = raison };
        }
    }
}
