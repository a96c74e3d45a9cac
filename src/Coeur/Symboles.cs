/*
 * Supplies line-segment drawings for ISO piping symbols and maps a part nature to the name under
 * which its symbol replacement is stored. Traits builds, for a given name, a list of start and end
 * points in millimetres, with x along the pipe and y across it. It does this through three local
 * helpers that all append to one shared list, and an unknown name gets a circle of radius 2. Pour
 * translates a Nature value to one of the names in Noms, or to null.
 */
using System;
using System.Collections.Generic;

namespace IsoTuyauterie.Coeur
{
    /// <summary>
    /// Symboles des pièces, dessinés en millimètres, centrés sur l'axe du tuyau (x le long de la
    /// pièce).
    /// </summary>
    public static class Symboles
    {
        /// <summary>
        /// Every name here has its own case in the Traits switch.
        /// </summary>
        public static readonly string[] Noms =
        {
            "Vanne", "Clapet", "Filtre", "Reduction", "Bride", "Manchon", "Bouchon", "Accessoire",
            "Coude", "Te", "Croix", "Pente", "Nord", "Extremite", "Suite", "Soudure"
        };

        /// <summary>Trait en coordonnées locales (x le long du tuyau, y en largeur), en millimètres.</summary>
        public static List<(V2 De, V2 A)> Traits(string nom)
        {
            // The local helpers below capture t, so each case only appends to it.
            List<(V2 De, V2 A)> t = new List<(V2 De, V2 A)>();
            switch (nom)
            {
                case "Vanne":
                    // Poly repeats the first point to close the shape, so five points give four
                    // segments. Here they form two triangles that meet at the origin.
                    Poly(-3, -2, 3, 2, 3, -2, -3, 2, -3, -2); break;
                case "Clapet":
                    Poly(-3, -2, 3, 2, 3, -2, -3, 2, -3, -2);
                    // The check valve adds a bar through the centre, a little taller than the body
                    // (±2.6 against ±2).
                    Seg(0, -2.6, 0, 2.6); break;
                case "Filtre":
                    Poly(-3, -2, 3, 2, 3, -2, -3, 2, -3, -2);
                    Seg(-1.5, 3, 1.5, -3); break;
                case "Reduction":
                    // The trapezoid narrows from 5 mm wide at x = -2.5 to 2.5 mm wide at x = 2.5.
                    Poly(-2.5, -2.5, 2.5, -1.25, 2.5, 1.25, -2.5, 2.5, -2.5, -2.5); break;
                case "Bride":
                    Seg(-0.6, -2.5, -0.6, 2.5); Seg(0.6, -2.5, 0.6, 2.5); break;
                case "Manchon":
                    Poly(-1.5, -1.5, 1.5, -1.5, 1.5, 1.5, -1.5, 1.5, -1.5, -1.5); break;
                case "Bouchon":
                    Poly(-0.7, -2.5, 0.7, -2.5, 0.7, 2.5, -0.7, 2.5, -0.7, -2.5);
                    Seg(-0.7, -0.8, 0.7, 0.8); break;
                case "Accessoire":
                    Cercle(2.5, 16); break;
                case "Coude":
                    Cercle(0.9, 12); break;
                case "Te":
                    Poly(-1, -1, 1, -1, 1, 1, -1, 1, -1, -1); break;
                case "Croix":
                    Poly(-1, -1, 1, -1, 1, 1, -1, 1, -1, -1);
                    Seg(-1, -1, 1, 1); Seg(-1, 1, 1, -1); break;
                case "Pente":
                    // The line along x ends in an arrowhead at +4, with a short crossbar at the
                    // tail.
                    Seg(-4, 0, 4, 0); Seg(4, 0, 2.4, 1); Seg(4, 0, 2.4, -1); Seg(-4, -1, -4, 1); break;
                case "Nord":
                    Seg(-5, 0, 5, 0); Seg(5, 0, 3, 1.5); Seg(5, 0, 3, -1.5); Seg(-5, -1.5, -5, 1.5); break;
                case "Extremite":
                    Seg(0, -2.5, 0, 2.5); break;
                case "Soudure":
                    // The weld is two concentric circles, of radius 0.8 and 0.4.
                    Cercle(0.8, 10); Cercle(0.4, 8); break;
                case "Suite":
                    Seg(-0.6, -2.5, -0.6, 2.5); Seg(0.6, -2.5, 0.6, 2.5); Seg(-0.6, 2.5, 0.6, -2.5); break;
                default:
                    // Any name without a case, including null, falls back to a circle of radius 2.
                    Cercle(2.0, 16); break;
            }
            return t;

            void Seg(double x1, double y1, double x2, double y2)
                => t.Add((new V2(x1, y1), new V2(x2, y2)));

            void Poly(params double[] p)
            {
                // Pairs consecutive points, so 10 values give i = 0, 2, 4 and 6, which makes four
                // segments. Fewer than four values draw nothing, and an odd trailing value is
                // ignored.
                for (int i = 0; i + 3 < p.Length; i += 2)
                    Seg(p[i], p[i + 1], p[i + 2], p[i + 3]);
            }

            void Cercle(double r, int n = 16)
            {
                for (int i = 0; i < n; i++)
                {
                    // The angle steps by 2π/n, so the last chord ends where the first began. With
                    // n = 16, each chord spans 22.5 degrees.
                    V2 a = V2.Polaire(2 * Math.PI * i / n, r);
                    V2 b = V2.Polaire(2 * Math.PI * (i + 1) / n, r);
                    t.Add((a, b));
                }
            }
        }

        /// <summary>
        /// Nom d'une nature enregistré dans les réglages (Reglages.Symboles), ou null pour une nature
        /// sans symbole dédié.
        /// </summary>
        public static string Pour(Nature n)
        {
            // The returned string must equal ChoixSymbole.Nature for SourceSymbole to find an
            // entry. Natures with no case here get null.
            switch (n)
            {
                case Nature.Vanne: return "Vanne";
                case Nature.Clapet: return "Clapet";
                case Nature.Filtre: return "Filtre";
                case Nature.Reduction: return "Reduction";
                case Nature.Bride: return "Bride";
                case Nature.Manchon: return "Manchon";
                case Nature.Bouchon: return "Bouchon";
                case Nature.Coude: return "Coude";
                case Nature.Te: return "Te";
                case Nature.Croix: return "Croix";
                case Nature.Accessoire: return "Accessoire";
                default: return null;
            }
        }
    }
}
