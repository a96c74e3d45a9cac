// Stand-in for the Revit API (RevitAPI.dll): detail lines, groups, texts, dimensions, filled regions, patterns, line styles.
namespace Autodesk.Revit.DB;

public partial class CurveElement : Element
{
    internal CurveElement() { }
    internal Curve Courbe;
    public Curve GeometryCurve => Courbe?.PortePar(this);
    public Element LineStyle { get; set; }
    internal override BoundingBoxXYZ Boite() => Courbe?.Boite();
    internal override void Transformer(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur) => Courbe = Courbe.Transformee(point, vecteur);
}

public partial class DetailCurve : CurveElement
{
    internal DetailCurve() { }
}

public partial class Group : Element
{
    internal Group() { }
    internal List<ElementId> Membres = new();
    public GroupType GroupType
    {
        get => Document?.GetElement(TypeId) as GroupType;
        set => TypeId = (value ?? throw new ArgumentNullException(nameof(value))).Id;
    }
    public override string Name { get => GroupType?.Name ?? base.Name; set { if (GroupType != null) GroupType.Name = value; else base.Name = value; } }
    internal IEnumerable<Element> ElementsMembres => Membres.Select(id => Document?.GetElement(id)).Where(e => e != null);
    internal List<ElementId> IdsMembres() => ElementsMembres.Select(e => e.Id).ToList();
    internal override BoundingBoxXYZ Boite() => BoundingBoxXYZ.Union(ElementsMembres.Select(e => e.Boite()));
    internal override void Transformer(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur)
    {
        foreach (var e in ElementsMembres.ToList()) e.Transformer(point, vecteur);
    }
    internal override Element Cloner() { var c = (Group)base.Cloner(); c.Membres = new(); return c; }
}

public partial class GroupType : ElementType
{
    internal GroupType() { }
}

public partial class TextNoteOptions
{
    /// <summary>
    /// Unlike Revit's TextNoteOptions, where TypeId is a public property, this stub keeps TypeId
    /// internal.
    /// </summary>
    public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
    internal ElementId TypeId { get; set; }
    public HorizontalTextAlignment HorizontalAlignment { get; set; }
    public VerticalTextAlignment VerticalAlignment { get; set; }
    public double Rotation { get; set; }
    public bool KeepRotatedTextReadable { get; set; }
}

public partial class TextNote : Element
{
    internal TextNote() { }
    internal XYZ Position;
    internal XYZ Direction = XYZ.BasisX;
    internal string Texte;
    internal TextNoteOptions Options;

    public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
    {
        if (document.GetElement(viewId) is not View) throw new ArgumentException("viewId is not a view of the document.");
        if (options == null || document.GetElement(options.TypeId) is not TextNoteType) throw new ArgumentException("The options do not name a text note type.");
        if (string.IsNullOrEmpty(text)) throw new ArgumentException("The text cannot be empty.");
        return document.Ajouter(new TextNote
        {
            Category = document.Settings.Categories[BuiltInCategory.OST_TextNotes],
            OwnerViewId = viewId, TypeId = options.TypeId, Position = position ?? throw new ArgumentNullException(nameof(position)), Texte = text,
            Direction = new XYZ(Math.Cos(options.Rotation), Math.Sin(options.Rotation), 0),
            Options = new TextNoteOptions(options.TypeId)
            {
                HorizontalAlignment = options.HorizontalAlignment, VerticalAlignment = options.VerticalAlignment,
                Rotation = options.Rotation, KeepRotatedTextReadable = options.KeepRotatedTextReadable,
            },
        });
    }
    internal override void Transformer(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur) { Position = point(Position); Direction = vecteur(Direction); }
}

public partial class TextNoteType : ElementType
{
    internal TextNoteType() { }
}

public partial class Dimension : Element
{
    internal Dimension() { }
    internal Curve Ligne;
    internal List<Reference> Refs = new();
    internal DimensionStyleType Style;
    public DimensionType DimensionType
    {
        get => Document?.GetElement(TypeId) as DimensionType;
        set
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (value.StyleType != Style) throw new ArgumentException("The dimension type does not fit this dimension.");
            TypeId = value.Id;
        }
    }
    public string ValueOverride { get; set; } = "";
    public ReferenceArray References { get { var r = new ReferenceArray(); r.Liste.AddRange(Refs); return r; } }
    internal override BoundingBoxXYZ Boite() => Ligne?.Boite();
    internal override void Transformer(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur) => Ligne = Ligne.Transformee(point, vecteur);

    internal static List<Reference> Verifier(Document doc, View vue, IEnumerable<Reference> refs)
    {
        if (vue == null || doc.GetElement(vue.Id) != vue) throw new ArgumentException("The view is not in the document.");
        var l = refs?.ToList() ?? throw new ArgumentNullException(nameof(refs));
        if (l.Count < 2 || l.Any(r => r == null || doc.GetElement(r) == null)) throw new ArgumentException("A dimension needs two valid references.");
        return l;
    }
}

public partial class AngularDimension : Dimension
{
    internal AngularDimension() { }
    public static AngularDimension Create(Document document, View dbView, Arc arc, IList<Reference> references, DimensionType dimensionStyle)
    {
        var refs = Verifier(document, dbView, references);
        if (arc == null) throw new ArgumentNullException(nameof(arc));
        if (dimensionStyle == null || dimensionStyle.StyleType != DimensionStyleType.Angular) throw new ArgumentException("An angular dimension type is needed.");
        return document.Ajouter(new AngularDimension
        {
            Category = document.Settings.Categories[BuiltInCategory.OST_Dimensions], OwnerViewId = dbView.Id,
            Ligne = arc, Refs = refs, Style = DimensionStyleType.Angular, TypeId = dimensionStyle.Id,
        });
    }
}

public partial class DimensionType : ElementType
{
    internal DimensionType() { }
    public DimensionStyleType StyleType { get; internal set; }
}

public partial class FilledRegion : Element
{
    internal FilledRegion() { }
    internal List<CurveLoop> Boucles = new();
    public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
    {
        if (document.GetElement(typeId) is not FilledRegionType) throw new ArgumentException("typeId is not a filled region type.");
        if (document.GetElement(viewId) is not View) throw new ArgumentException("viewId is not a view of the document.");
        if (boundaries == null || boundaries.Count == 0 || boundaries.Any(b => b == null || b.Courbes.Count == 0)) throw new ArgumentException("The boundaries are empty.");
        return document.Ajouter(new FilledRegion
        {
            Category = document.Settings.Categories[BuiltInCategory.OST_DetailComponents], OwnerViewId = viewId, TypeId = typeId,
            Boucles = boundaries.Select(b => new CurveLoop { Courbes = b.Courbes.ToList() }).ToList(),
        });
    }
    internal override BoundingBoxXYZ Boite() => BoundingBoxXYZ.Union(Boucles.SelectMany(b => b.Courbes).Select(c => c.Boite()));
    internal override void Transformer(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur) =>
        Boucles = Boucles.Select(b => new CurveLoop { Courbes = b.Courbes.Select(c => c.Transformee(point, vecteur)).ToList() }).ToList();
}

public partial class FilledRegionType : ElementType
{
    internal FilledRegionType() { }
    public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
    public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
    public Color ForegroundPatternColor { get; set; } = new(0, 0, 0);
    public bool IsMasking { get; set; }
}

public partial class FillPattern
{
    internal FillPattern() { }
    public bool IsSolidFill { get; internal set; }
}

public partial class FillPatternElement : Element
{
    internal FillPatternElement() { }
    internal FillPattern Motif = new();
    public FillPattern GetFillPattern() => Motif;
}

public partial class LinePatternSegment
{
    internal LinePatternSegmentType Genre;
    internal double Longueur;
    public LinePatternSegment(LinePatternSegmentType type, double length) { Genre = type; Longueur = length; }
}

public partial class LinePattern
{
    internal string Nom;
    internal List<LinePatternSegment> Segments = new();
    public LinePattern(string name) { Nom = name; }
    /// <summary>
    /// This stub stores the list as given, with no check of the segments, unlike Revit, which
    /// rejects a segment sequence that is not valid.
    /// </summary>
    public void SetSegments(IList<LinePatternSegment> segments) => Segments = segments.ToList();
}

public partial class LinePatternElement : Element
{
    internal LinePatternElement() { }
    internal LinePattern Motif;
    public static LinePatternElement GetLinePatternElementByName(Document document, string name) =>
        document.Tous.OfType<LinePatternElement>().FirstOrDefault(e => e.Name == name);
    public static LinePatternElement Create(Document document, LinePattern linePattern)
    {
        Noms.Verifier(linePattern?.Nom);
        if (GetLinePatternElementByName(document, linePattern.Nom) != null) throw new ArgumentException("The line pattern name is already in use.");
        return document.Ajouter(new LinePatternElement { NomBrut = linePattern.Nom, Motif = linePattern });
    }
}

public partial class GraphicsStyle : Element
{
    internal GraphicsStyle() { }
    internal Category Cat;
    internal GraphicsStyleType Genre;
}
