namespace IsoTuyauterie.Coeur;

/// <summary>
/// Nul is 0, so a value that has never been set reads as unknown.
/// </summary>
public enum Genre
{
    /// <summary>Inconnu.</summary>
    Nul = 0,
    /// <summary>Axes XYZ.</summary>
    Axe,
    /// <summary>Dans le plan, mais hors axes XYZ.</summary>
    Pente,
    /// <summary>Hors du plan, et sur des directions 2D.</summary>
    BiaisPlan,
    /// <summary>Hors du plan sur d'autres directions 2D.</summary>
    BiaisVertical,
    /// <summary>En 3D.</summary>
    Biais3D,
}
