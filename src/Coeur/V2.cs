namespace IsoTuyauterie.Coeur;

/// <summary>Un point ou une direction du plan du dessin, en millimètres papier.</summary>
public struct V2
{
    public double X;
    public double Y;

    public V2(double x, double y) { X = x; Y = y; }

    public static readonly V2 Zero = new(0, 0);

    /// <summary>Angle de la direction, en radians, depuis l'axe X.</summary>
    public double Angle => Math.Atan2(Y, X);

    public double Longueur => Math.Sqrt(X * X + Y * Y);

    /// <summary>Même direction, longueur 1 ; le vecteur nul reste nul.</summary>
    public V2 Unitaire
    {
        get
        {
            double l = Longueur;
            return l < 1e-12 ? Zero : this / l;
        }
    }

    /// <summary>Le vecteur tourné d'un quart de tour à gauche.</summary>
    public V2 Normale => new(-Y, X);

    public double Dot(V2 b) => X * b.X + Y * b.Y;

    /// <summary>Point à la distance rayon dans la direction angle (radians).</summary>
    public static V2 Polaire(double angle, double rayon = 1) => new(Math.Cos(angle) * rayon, Math.Sin(angle) * rayon);

    public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);
    public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);
    public static V2 operator -(V2 a) => new(-a.X, -a.Y);
    public static V2 operator *(V2 a, double k) => new(a.X * k, a.Y * k);
    public static V2 operator /(V2 a, double k) => new(a.X / k, a.Y / k);
}
