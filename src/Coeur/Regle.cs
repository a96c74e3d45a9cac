using System.Runtime.Serialization;

namespace IsoTuyauterie.Coeur
{
    /// <summary>Une correspondance désignation → symbole, modifiable par l'utilisateur.</summary>
    [DataContract]
    public class Regle
    {
        [DataMember(Order = 0)] public string Motif = "";   // fragments séparés par « | »
        /// <summary>
        /// Names a symbol; the default rules use names listed in Symboles.Noms.
        /// </summary>
        [DataMember(Order = 1)] public string Nature = "";

        /// <summary>
        /// Needed alongside the two-argument constructor for code that creates an empty rule.
        /// </summary>
        public Regle() { }

        public Regle(string motif, string nature)
        {
            Motif = motif;
            Nature = nature;
        }
    }
}
