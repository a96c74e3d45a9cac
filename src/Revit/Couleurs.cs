using System.Globalization;
using Autodesk.Revit.DB;

namespace IsoTuyauterie.Revit;

/// <summary>Couleurs des réglages (« #RRGGBB ») vers les couleurs Revit.</summary>
internal static class Couleurs
{
    public static Color De(string hexa)
    {
        string h = (hexa ?? "").Trim().TrimStart('#');
        int v = h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int n) ? n : 0;
        return new Color((byte)(v >> 16), (byte)(v >> 8 & 0xFF), (byte)(v & 0xFF));
    }

    public static bool Egales(Color a, Color b) =>
        a != null && b != null && a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue;

    /// <summary>L'entier des paramètres de couleur de Revit : R + G·256 + B·65536.</summary>
    public static int Int(Color c) => c.Red + c.Green * 256 + c.Blue * 65536;
}
