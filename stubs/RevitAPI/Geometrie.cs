// Stand-in for the Revit API (RevitAPI.dll): points, curves, boxes, colours, references.
namespace Autodesk.Revit.DB;

public partial class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);
    public double DistanceTo(XYZ source) => (this - source).Norme();
    public static XYZ operator +(XYZ left, XYZ right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static XYZ operator -(XYZ left, XYZ right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

    internal static readonly XYZ Origine = new(0, 0, 0);
    internal XYZ Fois(double k) => new(X * k, Y * k, Z * k);
    internal double Scalaire(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
    internal XYZ Vectoriel(XYZ v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    internal double Norme() => Math.Sqrt(Scalaire(this));
    // Rotation du vecteur autour de l'axe unitaire k (Rodrigues).
    internal XYZ Tourne(XYZ k, double a) =>
        Fois(Math.Cos(a)) + k.Vectoriel(this).Fois(Math.Sin(a)) + k.Fois(k.Scalaire(this) * (1 - Math.Cos(a)));
}

public abstract partial class Curve
{
    internal Element Porteur; // l'élément dont la courbe est la géométrie (références)
    public Reference Reference => Porteur == null ? null : new Reference(Porteur);
    public Reference GetEndPointReference(int index)
    {
        if (index is not (0 or 1)) throw new ArgumentOutOfRangeException(nameof(index));
        return Porteur == null ? null : new Reference(Porteur) { Extremite = index };
    }
    internal abstract XYZ Bout(int i);
    internal abstract Curve Transformee(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur);
    internal virtual BoundingBoxXYZ Boite() => BoundingBoxXYZ.De(new[] { Bout(0), Bout(1) });
    internal Curve PortePar(Element e) { var c = (Curve)MemberwiseClone(); c.Porteur = e; return c; }
}

public partial class Line : Curve
{
    internal XYZ A, B;
    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        if (endpoint1 == null || endpoint2 == null) throw new ArgumentNullException();
        if (endpoint1.DistanceTo(endpoint2) < ApplicationServices.Application.Tolerance)
            throw new ArgumentException("Curve length is too small for Revit's tolerance.");
        return new Line { A = endpoint1, B = endpoint2 };
    }
    internal override XYZ Bout(int i) => i == 0 ? A : B;
    internal override Curve Transformee(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur) => new Line { A = point(A), B = point(B), Porteur = Porteur };
}

public partial class Arc : Curve
{
    internal XYZ Centre, AxeX, AxeY;
    internal double Rayon, Debut, Fin;
    public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
    {
        // Only the radius and the order of the angles are checked here. Revit rejects x and y axes
        // that are not unit length and perpendicular, but this stub accepts any axes, and Bout
        // then scales the end points by their lengths.
        if (radius <= 0 || endAngle <= startAngle) throw new ArgumentException("Invalid arc.");
        return new Arc { Centre = center, Rayon = radius, Debut = startAngle, Fin = endAngle, AxeX = xAxis, AxeY = yAxis };
    }
    internal override XYZ Bout(int i)
    {
        double a = i == 0 ? Debut : Fin;
        return Centre + AxeX.Fois(Rayon * Math.Cos(a)) + AxeY.Fois(Rayon * Math.Sin(a));
    }
    internal override Curve Transformee(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur) =>
        new Arc { Centre = point(Centre), AxeX = vecteur(AxeX), AxeY = vecteur(AxeY), Rayon = Rayon, Debut = Debut, Fin = Fin, Porteur = Porteur };
    internal override BoundingBoxXYZ Boite() => BoundingBoxXYZ.De(new[] { Centre - new XYZ(Rayon, Rayon, Rayon), Centre + new XYZ(Rayon, Rayon, Rayon) });
}

public partial class CurveLoop
{
    internal List<Curve> Courbes = new();
    public CurveLoop() { }
    public void Append(Curve curve) => Courbes.Add(curve ?? throw new ArgumentNullException(nameof(curve)));
}

public partial class BoundingBoxXYZ
{
    internal BoundingBoxXYZ() { }
    public XYZ Min { get; set; }
    public XYZ Max { get; set; }
    internal static BoundingBoxXYZ De(IEnumerable<XYZ> points)
    {
        var p = points.ToList();
        if (p.Count == 0) return null;
        return new BoundingBoxXYZ
        {
            Min = new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)),
            Max = new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)),
        };
    }
    internal static BoundingBoxXYZ Union(IEnumerable<BoundingBoxXYZ> boites) =>
        De(boites.Where(b => b != null).SelectMany(b => new[] { b.Min, b.Max }));
}

public partial class Color
{
    public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
}

public partial class Reference
{
    internal ElementId Cible;
    internal int Extremite = -1; // -1 : l'élément ; 0 / 1 : une extrémité de sa courbe
    public Reference(Element element) { Cible = (element ?? throw new ArgumentNullException(nameof(element))).Id; }
}

public partial class ReferenceArray : System.Collections.IEnumerable
{
    internal readonly List<Reference> Liste = new();
    public ReferenceArray() { }
    public void Append(Reference reference) => Liste.Add(reference);
    public System.Collections.IEnumerator GetEnumerator() => Liste.GetEnumerator();
}
