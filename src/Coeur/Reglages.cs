/*
 * Holds the user's workstation settings, saves them as indented JSON in reglages.json under the
 * roaming application-data folder, and picks a replacement family for a part's ISO symbol. Charger
 * returns defaults when the file is missing or unreadable. While the file is being read, the
 * OnDeserializing hook first copies every public field from a fresh instance, and the serializer
 * then overwrites only the members the file contains. Charger then restores the default for a few
 * members that came back empty or non-positive. SourceSymbole scans Symboles in list order: it
 * returns the first entry with a matching fragment, and otherwise the first entry of that nature
 * that has no motif.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace IsoTuyauterie.Coeur
{
    /// <summary>
    /// Réglages enregistrés sur le poste de l'utilisateur.
    ///
    /// AvantLecture remet tout membre absent du fichier à sa valeur par défaut : un réglage ajouté
    /// plus tard apparaît donc avec la bonne valeur au lieu de partir à zéro.
    /// </summary>
    [DataContract]
    public class Reglages
    {
        // --- Tolérances de reconnaissance ---
        [DataMember(Order = 0)] public double ToleranceAngle = 0.5;
        [DataMember(Order = 1)] public double PenteNulle = 0.05;
        [DataMember(Order = 2)] public double PenteMax = 10.0;
        [DataMember(Order = 3)] public bool OrienterSurReseau = true;

        // --- Dimensionnement automatique des cotes ---
        [DataMember(Order = 10)] public double LongueurMin = 12.0;
        [DataMember(Order = 11)] public double LongueurMax = 70.0;
        [DataMember(Order = 12)] public double Facteur = 0.9;
        [DataMember(Order = 13)] public double DecalageCote = 6.0; // en nombre de hauteurs de texte
        [DataMember(Order = 14)] public double TailleTexte = 2.5;  // en millimètres papier
        [DataMember(Order = 15)] public int EchelleVue = 10;
        [DataMember(Order = 16)] public int Transparence = 80;     // tuyaux du modèle en fond : de 0 (opaque) à 100
        [DataMember(Order = 17)] public string Cartouche = "A3";
        [DataMember(Order = 18)] public string ModeFeuille = "Nouvelle";
        [DataMember(Order = 19)] public string ModeleNumero = "ISO-{nom}"; // {nom} est remplacé par le numéro de l'isométrique

        // --- Cotation ---
        [DataMember(Order = 20)] public string CoteEnPente = "Horizontale";
        [DataMember(Order = 21)] public bool CotesNiveau;
        [DataMember(Order = 22)] public bool CoteTotaleParAlignement = true;
        [DataMember(Order = 23)] public string FormatDN = "DN{0}";
        [DataMember(Order = 24)] public bool Soudures;
        [DataMember(Order = 25)] public bool ReperesCoudesBrides;
        [DataMember(Order = 26)] public bool FlecheNord;
        [DataMember(Order = 27)] public bool CotesDetail = true;
        [DataMember(Order = 28)] public double PremiereRangee = 12.0;
        [DataMember(Order = 29)] public double EcartRangees = 8.0;

        // --- Correspondances désignation → symbole ---
        [DataMember(Order = 30)] public List<Regle> Regles = ReglesParDefaut();

        // --- Couleurs ---
        [DataMember(Order = 40)] public string CouleurCotes = "#D01010";
        [DataMember(Order = 41)] public string CouleurAxes = "#D01010";
        [DataMember(Order = 42)] public string CouleurSoudures = "#143CDC";
        [DataMember(Order = 43)] public string CouleurTextes = "#000000";
        [DataMember(Order = 44)] public string CouleurAretes = "#787878";

        /// <summary>
        /// Nom donné à la feuille où est placée la vue, construit à partir du nom de l'isométrique :
        /// {nom} est remplacé par le nom de l'isométrique.
        /// </summary>
        [DataMember(Order = 50)] public string ModeleNomFeuille = "{nom}";
        [DataMember(Order = 51)] public bool PlacerNomenclatures = true;
        [DataMember(Order = 52)] public int Orientation = -1;
        [DataMember(Order = 53)] public bool SecondeVue;
        [DataMember(Order = 54)] public int OrientationSeconde = -1;
        [DataMember(Order = 55)] public int Echelle3D = 20;
        /// <summary>
        /// Gabarit du texte de la nomenclature, exprimé sur le même modèle que «Modèle du numéro».
        /// </summary>
        [DataMember(Order = 56)] public string GabaritNomenclature = "";
        [DataMember(Order = 57)] public string GabaritDebit = "";
        [DataMember(Order = 58)] public List<ChoixSymbole> Symboles = new List<ChoixSymbole>();
        [DataMember(Order = 59)] public bool VueAssemblage = true;
        [DataMember(Order = 60)] public double DecalageVerticalMax = 10.0; // en diamètres : 0 désactive (assemblage en plan)
        [DataMember(Order = 61)] public bool ProposerMiseAJour;
        [DataMember(Order = 62)] public string GabaritSoudures = "";

        public const string PrefixeIso = "Symbole ISO : ";

        /// <summary>
        /// Famille à utiliser pour cette nature, ou null s'il n'y a rien à remplacer.
        /// Les fragments de Motif sont séparés par « | » et comparés sans accents ; quand Motif est
        /// vide, la règle s'applique à toutes les pièces de cette nature.
        /// </summary>
        public string SourceSymbole(string nomSymbole, string designation)
        {
            // Symboles can be null when the file stores null for it, and then nothing is replaced.
            if (Symboles == null)
                return null;

            // The designation is lowercased and passed through Analyse.SansAccents once, in the
            // same way as each fragment below. A null designation becomes empty, so then only a
            // fallback entry without a motif can apply.
            string designationNettoyee = Analyse.SansAccents((designation ?? "").ToLowerInvariant());
            ChoixSymbole repli = null;

            foreach (ChoixSymbole choix in Symboles)
            {
                // Entries that are null, that have no Source, or whose Nature differs are ignored.
                // Nature must equal nomSymbole exactly, including case.
                if (choix == null || choix.Nature != nomSymbole || string.IsNullOrWhiteSpace(choix.Source))
                    continue;

                // An entry without a motif is only remembered, and the first one wins. This lets
                // any later entry with a matching fragment take precedence, whatever the list
                // order.
                if (string.IsNullOrWhiteSpace(choix.Motif))
                {
                    if (repli == null)
                        repli = choix;
                    continue;
                }

                // For example, Motif "Papillon | DN100" matches the designation "Vanne papillon
                // DN100" on "papillon". Empty fragments, such as those from "||" or a trailing
                // "|", are skipped.
                foreach (string motif in choix.Motif.Split('|'))
                {
                    string fragment = Analyse.SansAccents(motif.Trim().ToLowerInvariant());
                    if (fragment.Length > 0 && designationNettoyee.Contains(fragment))
                        return choix.Source;
                }
            }

            return repli?.Source;
        }

        [OnDeserializing]
        private void AvantLecture(StreamingContext contexte)
        {
            // Building a Reglages runs every field initializer, including ReglesParDefaut, so its
            // values serve as defaults. DataContract deserialization does not run constructors or
            // initializers, so without this copy any member missing from the file would stay at
            // zero, false or null.
            Reglages defaut = new Reglages();
            foreach (FieldInfo champ in typeof(Reglages).GetFields(BindingFlags.Instance | BindingFlags.Public))
                champ.SetValue(this, champ.GetValue(defaut));
        }

        /// <summary>Motifs de désignation suggérés à la première installation.</summary>
        public static List<Regle> ReglesParDefaut()
        {
            // A new list is built on each call, so a caller can edit the result without touching
            // another instance's rules.
            return new List<Regle>
            {
                new Regle("clapet|anti-retour|antiretour|check", "Clapet"),
                new Regle("filtre|strainer|tamis", "Filtre"),
                new Regle("vanne|robinet|valve|papillon|boisseau|opercule|soupape", "Vanne"),
                new Regle("bride|flange", "Bride"),
                new Regle("reduction|réduction|reducer|cone", "Reduction"),
                new Regle("coude|elbow", "Coude"),
                new Regle("manchon|union|raccord union|coupling", "Manchon"),
                new Regle("bouchon|fond bombe|end cap", "Bouchon")
            };
        }

        /// <summary>
        /// The path is per user, in the roaming application-data folder.
        /// </summary>
        public static string Dossier =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IsoTuyauterie");

        public static string Fichier => Path.Combine(Dossier, "reglages.json");

        public static Reglages Charger()
        {
            try
            {
                // A missing file is not an error; the defaults are returned.
                if (!File.Exists(Fichier))
                    return new Reglages();

                using (FileStream flux = File.OpenRead(Fichier))
                {
                    Reglages lus = (Reglages)ConstruireSerialiseur().ReadObject(flux);

                    // A rule list that is empty in the file is treated like a missing one and
                    // refilled with the suggested rules.
                    if (lus.Regles == null || lus.Regles.Count == 0)
                        lus.Regles = ReglesParDefaut();

                    // These members can be present in the file but empty or non-positive. The hook
                    // cannot cover that, because the file value overwrites the default, so each is
                    // reset here to the value from a fresh instance.
                    Reglages defaut = new Reglages();
                    if (string.IsNullOrEmpty(lus.CouleurCotes))
                        lus.CouleurCotes = defaut.CouleurCotes;
                    if (string.IsNullOrEmpty(lus.CouleurAxes))
                        lus.CouleurAxes = defaut.CouleurAxes;
                    if (string.IsNullOrEmpty(lus.CouleurSoudures))
                        lus.CouleurSoudures = defaut.CouleurSoudures;
                    if (string.IsNullOrEmpty(lus.CouleurTextes))
                        lus.CouleurTextes = defaut.CouleurTextes;
                    if (string.IsNullOrEmpty(lus.CouleurAretes))
                        lus.CouleurAretes = defaut.CouleurAretes;
                    if (lus.PremiereRangee <= 0)
                        lus.PremiereRangee = defaut.PremiereRangee;
                    if (lus.EcartRangees <= 0)
                        lus.EcartRangees = defaut.EcartRangees;
                    if (string.IsNullOrEmpty(lus.ModeFeuille))
                        lus.ModeFeuille = defaut.ModeFeuille;
                    if (string.IsNullOrEmpty(lus.ModeleNumero))
                        lus.ModeleNumero = defaut.ModeleNumero;
                    if (string.IsNullOrEmpty(lus.ModeleNomFeuille))
                        lus.ModeleNomFeuille = defaut.ModeleNomFeuille;

                    return lus;
                }
            }
            catch
            {
                // Any failure, such as malformed JSON, a wrong type or an I/O error, silently
                // yields defaults, and whatever the file held is ignored.
                return new Reglages();
            }
        }

        /// <summary>
        /// Serialises into memory first and writes the file in one call, so a serialisation error
        /// leaves the existing file as it was. Exceptions from creating the folder or writing the
        /// file reach the caller.
        /// </summary>
        public void Enregistrer()
        {
            Directory.CreateDirectory(Dossier);
            using (MemoryStream memoire = new MemoryStream())
            {
                // The arguments are UTF-8 encoding, a stream the writer does not own, indentation
                // on, and two spaces per level.
                using (XmlDictionaryWriter ecrivain =
                    JsonReaderWriterFactory.CreateJsonWriter(memoire, Encoding.UTF8, false, true, "  "))
                {
                    // The writer must be disposed, which flushes it, before the memory is read,
                    // hence the inner using block.
                    ConstruireSerialiseur().WriteObject(ecrivain, this);
                }
                File.WriteAllBytes(Fichier, memoire.ToArray());
            }
        }

        private static DataContractJsonSerializer ConstruireSerialiseur()
        {
            return new DataContractJsonSerializer(typeof(Reglages));
        }
    }
}
