/*
 * Line styles; Tableaux draws every table frame and separator as Fin.
 */
namespace IsoTuyauterie.Coeur;

public enum StyleTrait
{
    Axe, Symbole, Fin, Hachure
}
