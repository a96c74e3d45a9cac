namespace IsoTuyauterie.Coeur;

/// <summary>L'état de licence du moment.</summary>
public enum ModeLicence
{
    /// <summary>Aucun mode choisi.</summary>
    NonConfiguree = 0,

    /// <summary>Licence directe valide.</summary>
    Directe = 2,

    /// <summary>Achat App Store validé.</summary>
    AppStore = 1,

    /// <summary>Dans la période d'essai.</summary>
    Essai = 3,

    /// <summary>Abonnement perdu ou période d'essai écoulée sans remplacement valide.</summary>
    Expiree = 4,
}
