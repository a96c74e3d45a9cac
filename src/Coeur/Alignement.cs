/*
 * Text anchoring choices; table titles and headers use Centre, other cells GaucheMilieu.
 */
namespace IsoTuyauterie.Coeur;

public enum Alignement
{
    Gauche, GaucheMilieu, Centre
}
