using System.Globalization;
using System.Runtime.Serialization;

namespace IsoTuyauterie.Coeur;

/// <summary>Un point ou une direction de l'espace, en millimètres. Z est la verticale.</summary>
[DataContract]
public struct V3
{
    [DataMember(Order = 0)] public double X;
    [DataMember(Order = 1)] public double Y;
    [DataMember(Order = 2)] public double Z;

    public V3(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static readonly V3 Zero = new(0, 0, 0);
    public static readonly V3 AxeX = new(1, 0, 0);
    public static readonly V3 AxeY = new(0, 1, 0);
    public static readonly V3 AxeZ = new(0, 0, 1);

    public double Longueur => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>Longueur en plan (projection horizontale).</summary>
    public double Horizontale => Math.Sqrt(X * X + Y * Y);

    /// <summary>Même direction, longueur 1 ; le vecteur nul reste nul.</summary>
    public V3 Unitaire
    {
        get
        {
            double l = Longueur;
            return l < 1e-12 ? Zero : this / l;
        }
    }

    public double Dot(V3 b) => X * b.X + Y * b.Y + Z * b.Z;

    /// <summary>Rotation d'un angle (radians) autour de la verticale Z.</summary>
    public V3 TourneZ(double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        return new V3(X * c - Y * s, X * s + Y * c, Z);
    }

    public static V3 operator +(V3 a, V3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V3 operator -(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V3 operator *(V3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static V3 operator /(V3 a, double k) => new(a.X / k, a.Y / k, a.Z / k);

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0:0.#}; {1:0.#}; {2:0.#})", X, Y, Z);
}
