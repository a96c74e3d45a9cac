/*
 * Material kinds a piping component can have, from tube to end.
 */
namespace IsoTuyauterie.Coeur;

/// <summary>Nature matérielle d'un composant.</summary>
public enum Nature
{
    Tube, Coude, Te, Croix, Reduction, Vanne, Filtre, Clapet, Bride, Manchon, Bouchon,
    Accessoire,
    Extremite,
}
