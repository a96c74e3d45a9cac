using System.Runtime.Serialization;

namespace IsoTuyauterie.Coeur
{
    /// <summary>
    /// Remplacement du symbole ISO d'une nature de pièce par une famille du projet.
    /// Une pièce prend le premier choix dont Nature correspond et dont l'un des fragments de Motif
    /// figure dans la désignation ; un choix sans motif vaut pour toutes les pièces de cette nature
    /// et sert de repli.
    /// </summary>
    [DataContract]
    public class ChoixSymbole
    {
        [DataMember(Order = 0)] public string Motif = "";  // fragments de désignation séparés par « | », vide = toutes les pièces de la nature
        /// <summary>
        /// Compared to the symbol name by exact, case-sensitive equality, so it must be spelled as
        /// in Symboles.Noms.
        /// </summary>
        [DataMember(Order = 1)] public string Nature = "Vanne";
        /// <summary>
        /// A blank Source makes SourceSymbole skip this choice entirely, even as a fallback.
        /// </summary>
        [DataMember(Order = 2)] public string Source = ""; // vide = aucun remplacement
    }
}
