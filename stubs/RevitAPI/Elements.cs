// Stand-in for the Revit API (RevitAPI.dll): ids, elements, element types, families, assemblies, transforms.
using System.Globalization;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

public partial class ElementId : IEquatable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1L);
    public ElementId(long id) { Value = id; }
    public ElementId(BuiltInParameter parameterId) : this((long)parameterId) { }
    public ElementId(BuiltInCategory categoryId) : this((long)categoryId) { }
    public long Value { get; }
    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(ElementId left, ElementId right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(ElementId left, ElementId right) => !(left == right);
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}

public partial class Element
{
    internal Element() { }
    string _nom = "";
    internal Dictionary<BuiltInParameter, Parameter> ParamsInternes = new();
    internal Dictionary<Guid, Parameter> ParamsPartages = new();
    internal Dictionary<Guid, Entity> Entites = new();
    internal ElementId TypeId = ElementId.InvalidElementId;   // type d'une instance
    internal ElementId GroupeId = ElementId.InvalidElementId; // groupe qui contient l'élément

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public Document Document { get; internal set; }
    public virtual string Name { get => _nom; set => _nom = value ?? ""; }
    internal string NomBrut { get => _nom; set => _nom = value ?? ""; }
    public Category Category { get; internal set; }
    public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
    public ElementId AssemblyInstanceId { get; internal set; } = ElementId.InvalidElementId;
    public string UniqueId => Document == null ? "" : $"{Document.Episode:D}-{Id.Value:x8}";

    // Paramètre intégré : créé au premier accès, sans valeur tant qu'il n'est pas réglé.
    public Parameter get_Parameter(BuiltInParameter parameterId)
    {
        // Unlike Revit, which returns null for a built-in parameter the element does not have,
        // this stub creates an empty parameter for any id on first access and keeps it, so a null
        // check on the result never fires here.
        if (!ParamsInternes.TryGetValue(parameterId, out var p)) ParamsInternes[parameterId] = p = new Parameter();
        return p;
    }

    // Paramètre partagé : seulement si le document le lie à la catégorie de l'élément (liaison d'instance).
    public Parameter get_Parameter(Guid guid)
    {
        if (Document == null || this is ElementType || Category == null || !Document.ParameterBindings.Lie(guid, Category)) return null;
        if (!ParamsPartages.TryGetValue(guid, out var p)) ParamsPartages[guid] = p = new Parameter();
        return p;
    }

    /// <summary>
    /// The view argument is ignored in this stub: every view gives the same box, and element kinds
    /// that compute none give null, while Revit can return a box that depends on the view.
    /// </summary>
    public BoundingBoxXYZ get_BoundingBox(View view) => Boite();

    public Entity GetEntity(Schema schema) =>
        Entites.TryGetValue((schema ?? throw new ArgumentNullException(nameof(schema))).GUID, out var e) ? e.Copie() : new Entity();
    public void SetEntity(Entity entity)
    {
        if (entity == null || !entity.IsValid()) throw new ArgumentException("The entity is not valid.");
        Entites[entity.Schema.GUID] = entity.Copie();
    }
    public bool DeleteEntity(Schema schema) => Entites.Remove(schema.GUID);

    public static ChangeType GetChangeTypeElementAddition() => ChangeType.Ajout;

    internal virtual BoundingBoxXYZ Boite() => null;
    internal virtual void Transformer(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur) { }
    internal virtual bool DependDe(ElementId id) => OwnerViewId == id || TypeId == id || GroupeId == id;
    internal virtual Element Cloner()
    {
        var c = (Element)MemberwiseClone();
        c.Id = ElementId.InvalidElementId;
        c.Document = null;
        c.GroupeId = ElementId.InvalidElementId;
        c.AssemblyInstanceId = ElementId.InvalidElementId;
        c.ParamsInternes = ParamsInternes.ToDictionary(kv => kv.Key, kv => kv.Value.Copie());
        c.ParamsPartages = ParamsPartages.ToDictionary(kv => kv.Key, kv => kv.Value.Copie());
        c.Entites = Entites.ToDictionary(kv => kv.Key, kv => kv.Value.Copie());
        return c;
    }
}

public partial class ElementType : Element
{
    internal ElementType() { }
    internal string NomFamille = "";
    public string FamilyName => NomFamille;
    public override string Name { get => base.Name; set { VerifierNom(Document, this, value); base.Name = value; } }

    public virtual ElementType Duplicate(string name)
    {
        if (Document == null) throw new InvalidOperationException("The type is not in a document.");
        var c = (ElementType)Cloner();
        VerifierNom(Document, c, name);
        c.NomBrut = name;
        return Document.Ajouter(c);
    }

    // Un nom de type est unique dans sa famille (même classe, même catégorie).
    internal static void VerifierNom(Document doc, ElementType t, string nom)
    {
        Noms.Verifier(nom);
        if (doc != null && doc.Tous.OfType<ElementType>().Any(x => !ReferenceEquals(x, t) && x.GetType() == t.GetType()
                && x.NomFamille == t.NomFamille && x.Category?.Id == t.Category?.Id && x.Name == nom))
            throw new ArgumentException($"The name \"{nom}\" is already in use.");
    }
}

public partial class ElementSet
{
    public ElementSet() { }
}

public partial class FamilySymbol : ElementType
{
    internal FamilySymbol() { }
    public bool IsActive { get; private set; }
    public void Activate() => IsActive = true;

    // Stand-in only: a family type loaded in the document (Revit loads it from a family file).
    public static FamilySymbol Create(Document document, string familyName, string typeName, BuiltInCategory category)
    {
        var cat = document.Settings.Categories[category] ?? throw new ArgumentException("The category is not in the document.");
        var s = new FamilySymbol { NomFamille = familyName ?? "", Category = cat };
        VerifierNom(document, s, typeName);
        s.NomBrut = typeName;
        return document.Ajouter(s);
    }
}

public partial class FamilyInstance : Element
{
    internal FamilyInstance() { }
    internal XYZ Position = XYZ.Origine;
    internal XYZ Direction = XYZ.BasisX;
    public FamilySymbol Symbol => Document?.GetElement(TypeId) as FamilySymbol;
    public override string Name { get => Symbol?.Name ?? base.Name; set => base.Name = value; }
    internal override void Transformer(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur) { Position = point(Position); Direction = vecteur(Direction); }
}

public partial class AssemblyInstance : Element
{
    internal AssemblyInstance() { }
    internal List<ElementId> Membres = new();
    // Le nom du type d'assemblage, unique dans le document.
    public string AssemblyTypeName
    {
        get => Name;
        set
        {
            Noms.Verifier(value);
            if (Document != null && Document.Tous.OfType<AssemblyInstance>().Any(a => a != this && a.Name == value))
                throw new ArgumentException($"The assembly name \"{value}\" is already in use.");
            Name = value;
        }
    }
    public ICollection<ElementId> GetMemberIds() => Membres.Where(id => Document?.GetElement(id) != null).ToList();
}

public static partial class ElementTransformUtils
{
    public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
        new List<ElementId> { Copier(document, Trouver(document, elementToCopy), translation).Id };

    public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
        Trouver(document, elementToMove).Transformer(p => p + translation, v => v);

    public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
    {
        XYZ o = axis.Bout(0), d = axis.Bout(1) - o;
        XYZ k = d.Fois(1 / d.Norme());
        Trouver(document, elementToRotate).Transformer(p => (p - o).Tourne(k, angle) + o, v => v.Tourne(k, angle));
    }

    static Element Trouver(Document doc, ElementId id) =>
        doc.GetElement(id) ?? throw new ArgumentException("The element does not exist in the document.");

    // La copie d'un groupe emporte la copie de ses membres.
    static Element Copier(Document doc, Element e, XYZ v)
    {
        var c = e.Cloner();
        if (c is not Group) c.Transformer(p => p + v, d => d);
        doc.Ajouter(c);
        if (e is Group g && c is Group gc)
            foreach (var m in g.IdsMembres())
            {
                var mc = Copier(doc, doc.GetElement(m), v);
                mc.GroupeId = gc.Id;
                gc.Membres.Add(mc.Id);
            }
        return c;
    }
}

// Règles de noms de Revit : caractères interdits, noms par défaut numérotés.
internal static partial class Noms
{
    const string Interdits = "\\:{}[]|;<>?`~";
    internal static void Verifier(string nom)
    {
        if (string.IsNullOrWhiteSpace(nom)) throw new ArgumentException("The name cannot be empty.");
        if (nom.IndexOfAny(Interdits.ToCharArray()) >= 0) throw new ArgumentException($"The name \"{nom}\" contains prohibited characters.");
    }
    internal static string Suivant(IEnumerable<string> pris, string prefixe, int debut = 1)
    {
        var p = new HashSet<string>(pris, StringComparer.OrdinalIgnoreCase);
        for (int i = debut; ; i++) if (!p.Contains(prefixe + i)) return prefixe + i;
    }
}
