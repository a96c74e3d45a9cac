using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace IsoTuyauterie.Coeur
{
    /// <summary>Graphe d'un réseau de tuyauterie, enregistré en JSON.</summary>
    [DataContract]
    public class Reseau
    {
        [DataMember(Order = 0)] public string Nom = "";
        [DataMember(Order = 1)] public string Projet = "";
        [DataMember(Order = 2)] public List<Composant> Composants = new List<Composant>();

        public static Reseau Lire(string chemin)
        {
            using (FileStream flux = File.OpenRead(chemin))
                return (Reseau)Serialiseur().ReadObject(flux);
        }

        public void Ecrire(string chemin)
        {
            // Creates the destination folder first, so a first save into a new folder succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(chemin));
            // Built in memory and written in one go, so a serialisation failure leaves an existing
            // file untouched.
            using (MemoryStream memoire = new MemoryStream())
            {
                using (XmlDictionaryWriter ecrivain =
                    JsonReaderWriterFactory.CreateJsonWriter(memoire, Encoding.UTF8, false, true, "  "))
                {
                    Serialiseur().WriteObject(ecrivain, this);
                }
                File.WriteAllBytes(chemin, memoire.ToArray());
            }
        }

        /// <summary>
        /// Empreinte du réseau : nom, pièces, et position et branchement de leurs connecteurs,
        /// arrondie au demi-millimètre.
        /// </summary>
        public string Signature()
        {
            // Counts half-millimetres, rounding halves away from zero. For example, 12.3 gives
            // 24.6 and prints 25, while -12.25 gives -24.5 and prints -25. Invariant culture keeps
            // the text identical on every locale.
            string R(double v)
                => System.Math.Round(v * 2.0, System.MidpointRounding.AwayFromZero)
                    .ToString(CultureInfo.InvariantCulture);

            // A null Nom counts as empty.
            StringBuilder sb = new StringBuilder(Nom ?? "");
            // Parts are sorted by Id and connectors by Index, so the order in which the lists were
            // filled does not change the signature.
            foreach (Composant c in Composants.OrderBy(c => c.Id))
            {
                sb.Append('|').Append(c.Id).Append(';').Append(c.TypePiece).Append(';')
                  .Append(c.Famille).Append(';').Append(c.Type).Append(';').Append(c.Taille);

                foreach (Connecteur k in c.Connecteurs.OrderBy(k => k.Index))
                {
                    // Direction, Diametre, VersConnecteur and HorsAssemblage are left out. Marking
                    // a connector disconnected, or changing which connector it touches, keeps the
                    // same signature. A free connector is written as « - ».
                    sb.Append(';').Append(R(k.Position.X)).Append(',').Append(R(k.Position.Y))
                      .Append(',').Append(R(k.Position.Z)).Append('>')
                      .Append(k.VersComposant?.ToString() ?? "-");
                }
            }
            // SHA-256 as 64 upper-case hex characters, without separators.
            using (SHA256 sha = SHA256.Create())
                return System.BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "");
        }

        private static DataContractJsonSerializer Serialiseur()
        {
            return new DataContractJsonSerializer(
                typeof(Reseau), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }
    }

    /// <summary>Une pièce ou un tuyau, identifiés par leur ElementId Revit.</summary>
    [DataContract]
    public class Composant
    {
        [DataMember(Order = 0)] public long Id;
        [DataMember(Order = 1)] public string Categorie = "";
        [DataMember(Order = 2)] public string TypePiece = "";
        [DataMember(Order = 3)] public string Famille = "";
        [DataMember(Order = 4)] public string Type = "";
        [DataMember(Order = 5)] public string Taille = "";
        [DataMember(Order = 6)] public string Systeme = "";
        [DataMember(Order = 7)] public string Materiau = "";
        [DataMember(Order = 8)] public double DiametreNominal;
        [DataMember(Order = 9)] public List<Connecteur> Connecteurs = new List<Connecteur>();
        [DataMember(Order = 10)] public string Schedule = "";
        [DataMember(Order = 11)] public double Epaisseur;

        /// <summary>Famille, suivie du type quand il en diffère.</summary>
        public string Designation
            => string.IsNullOrEmpty(Type) || Type == Famille ? Famille : Famille + " : " + Type;

        /// <summary>
        /// Only these two category strings count as tubes, and the comparison is exact.
        /// </summary>
        public bool EstTube => Categorie == "Tube" || Categorie == "TubeSouple";
        public override string ToString() => $"{Categorie} {Id} {Designation}";
    }

    /// <summary>
    /// Point de raccord d'une pièce. VersComposant et VersConnecteur disent quel point de l'autre
    /// côté le connecteur touche ; null partout = libre.
    /// </summary>
    [DataContract]
    public class Connecteur
    {
        [DataMember(Order = 0)] public int Index;
        [DataMember(Order = 1)] public V3 Position;
        [DataMember(Order = 2)] public V3 Direction;
        [DataMember(Order = 3)] public double Diametre;
        [DataMember(Order = 4)] public long? VersComposant;
        [DataMember(Order = 5)] public int? VersConnecteur;
        /// <summary>
        /// Connecteur signalé débranché. Le graphe enregistré garde le branchement d'origine
        /// (la signature n'en dépend pas), mais le connecteur est traité comme libre.
        /// </summary>
        [DataMember(Order = 6)] public bool HorsAssemblage;

        /// <summary>Libre : jamais branché, ou signalé débranché.</summary>
        public bool Libre => VersComposant == null || HorsAssemblage;
    }
}
