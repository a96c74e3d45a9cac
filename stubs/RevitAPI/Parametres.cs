// Stand-in for the Revit API (RevitAPI.dll): parameters, shared-parameter files, definitions and bindings.
namespace Autodesk.Revit.DB;

public partial class Parameter
{
    internal Parameter() { }
    object _valeur;
    /// <summary>
    /// Always false in this stub, unlike Revit, where a parameter that cannot be edited reports
    /// true.
    /// </summary>
    public bool IsReadOnly => false;
    public bool HasValue => _valeur is string s ? s.Length > 0 : _valeur != null;
    /// <summary>
    /// Each Set overload stores the value whatever the parameter's storage type and returns true.
    /// Revit instead returns false when the value does not match the parameter's storage type.
    /// </summary>
    public bool Set(string value) { _valeur = value; return true; }
    public bool Set(double value) { _valeur = value; return true; }
    public bool Set(int value) { _valeur = value; return true; }
    public bool Set(ElementId value) { _valeur = value; return true; }
    public string AsString() => _valeur as string;
    public double AsDouble() => _valeur switch { double d => d, int i => i, _ => 0 };
    internal ElementId AsElementId() => _valeur as ElementId ?? ElementId.InvalidElementId;
    internal Parameter Copie() => new() { _valeur = _valeur };
}

public partial class ForgeTypeId
{
    internal ForgeTypeId(string typeId) { }
}

public static partial class SpecTypeId
{
    public static partial class String
    {
        public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0");
    }
}

public abstract partial class Definition
{
    internal Definition() { }
    internal string Name { get; set; }
}

public partial class ExternalDefinition : Definition
{
    internal ExternalDefinition() { }
    internal Guid Cle;
    internal ForgeTypeId Genre;
    internal string Aide;
}

public partial class InternalDefinition : Definition
{
    internal InternalDefinition() { }
    internal Guid Cle;
}

public partial class ExternalDefinitionCreationOptions
{
    public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Nom = name; Genre = dataType; }
    internal string Nom;
    internal ForgeTypeId Genre;
    public Guid GUID { get; set; }
    public string Description { get; set; } = "";
}

// Fichier de paramètres partagés : gardé en mémoire par nom de fichier (Application.OpenSharedParameterFile).
public partial class DefinitionFile
{
    internal DefinitionFile() { }
    public DefinitionGroups Groups { get; } = new();
}

public partial class DefinitionGroups
{
    internal DefinitionGroups() { }
    readonly List<DefinitionGroup> _groupes = new();
    public DefinitionGroup this[string name] => _groupes.FirstOrDefault(g => g.Nom == name);
    public DefinitionGroup Create(string name)
    {
        if (this[name] != null) throw new ArgumentException($"The group \"{name}\" already exists.");
        var g = new DefinitionGroup { Nom = name };
        _groupes.Add(g);
        return g;
    }
}

public partial class DefinitionGroup
{
    internal DefinitionGroup() { }
    internal string Nom;
    public Definitions Definitions { get; } = new();
}

public partial class Definitions
{
    internal Definitions() { }
    readonly List<ExternalDefinition> _defs = new();
    public Definition this[string name] => _defs.FirstOrDefault(d => d.Name == name);
    public Definition Create(ExternalDefinitionCreationOptions option)
    {
        Noms.Verifier(option?.Nom);
        if (this[option.Nom] != null) throw new ArgumentException($"The definition \"{option.Nom}\" already exists.");
        var d = new ExternalDefinition { Name = option.Nom, Cle = option.GUID == Guid.Empty ? Guid.NewGuid() : option.GUID, Genre = option.Genre, Aide = option.Description };
        _defs.Add(d);
        return d;
    }
}

public abstract partial class Binding
{
    internal Binding() { }
}

public abstract partial class ElementBinding : Binding
{
    internal ElementBinding() { }
    public CategorySet Categories { get; set; } = new();
}

public partial class InstanceBinding : ElementBinding
{
    internal InstanceBinding(CategorySet categorySet) { Categories = categorySet ?? new CategorySet(); }
}

// Liaisons des paramètres partagés du document, par GUID ; lier une définition externe crée son SharedParameterElement.
public partial class BindingMap
{
    readonly Document _doc;
    internal readonly Dictionary<Guid, CategorySet> Liens = new();
    internal BindingMap(Document doc) { _doc = doc; }

    public bool Insert(Definition key, Binding item) => !Liens.ContainsKey(Cle(key)) && ReInsert(key, item);

    public bool ReInsert(Definition key, Binding item)
    {
        var g = Cle(key);
        // Only an InstanceBinding is accepted here. Revit also binds a TypeBinding, which this
        // stub rejects with an ArgumentException.
        if (item is not InstanceBinding b) throw new ArgumentException("The binding must be an instance binding.");
        if (SharedParameterElement.Lookup(_doc, g) == null) _doc.Ajouter(new SharedParameterElement { Cle = g, NomBrut = key.Name });
        bool avait = Liens.TryGetValue(g, out var ancien);
        Liens[g] = b.Categories.Copie();
        _doc.Noter(() => { if (avait) Liens[g] = ancien; else Liens.Remove(g); });
        return true;
    }

    public Binding this[Definition key] => Liens.TryGetValue(Cle(key), out var s) ? new InstanceBinding(s.Copie()) : null;

    internal bool Lie(Guid g, Category c) => Liens.TryGetValue(g, out var s) && s.Contains(c);

    static Guid Cle(Definition d) => d switch
    {
        ExternalDefinition e => e.Cle,
        InternalDefinition i => i.Cle,
        null => throw new ArgumentNullException(nameof(d)),
        _ => throw new ArgumentException("Only shared parameter definitions can be bound."),
    };
}

public partial class ParameterElement : Element
{
    internal ParameterElement() { }
    internal Guid Cle;
    public InternalDefinition GetDefinition() => new() { Name = Name, Cle = Cle };
}

public partial class SharedParameterElement : ParameterElement
{
    internal SharedParameterElement() { }
    public static SharedParameterElement Lookup(Document document, Guid guid) =>
        document.Tous.OfType<SharedParameterElement>().FirstOrDefault(p => p.Cle == guid);
}
