// Stand-in for the Revit API (RevitAPI.dll): Extensible Storage (schemas registered for the session, entities kept on elements).
namespace Autodesk.Revit.DB.ExtensibleStorage;

public enum AccessLevel { Public = 1 }

public partial class Schema
{
    static readonly Dictionary<Guid, Schema> Registre = new();
    internal Schema() { }
    internal readonly Dictionary<string, (Type Type, bool Tableau)> Champs = new();
    internal Guid GUID { get; set; }
    internal string SchemaName { get; set; }

    public static Schema Lookup(Guid guid) { lock (Registre) return Registre.TryGetValue(guid, out var s) ? s : null; }

    internal static Schema Enregistrer(Schema s)
    {
        lock (Registre)
        {
            if (Registre.ContainsKey(s.GUID)) throw new InvalidOperationException("A schema with this GUID already exists.");
            return Registre[s.GUID] = s;
        }
    }
}

public partial class SchemaBuilder
{
    readonly Schema _schema;
    public SchemaBuilder(Guid guid) { _schema = new Schema { GUID = guid }; }
    public SchemaBuilder SetSchemaName(string schemaName) { _schema.SchemaName = schemaName; return this; }
    /// <summary>
    /// The read and write access levels are ignored, and the enum holds only Public. Revit stores
    /// the levels and limits reading or writing for the Application and Vendor levels.
    /// </summary>
    public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) => this;
    public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) => this;
    public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Ajouter(fieldName, fieldType, false);
    public FieldBuilder AddArrayField(string fieldName, Type fieldType) => Ajouter(fieldName, fieldType, true);
    public Schema Finish()
    {
        if (string.IsNullOrEmpty(_schema.SchemaName)) throw new InvalidOperationException("The schema has no name.");
        return Schema.Enregistrer(_schema);
    }

    FieldBuilder Ajouter(string nom, Type type, bool tableau)
    {
        if (string.IsNullOrEmpty(nom) || _schema.Champs.ContainsKey(nom)) throw new ArgumentException($"Invalid or duplicate field \"{nom}\".");
        _schema.Champs[nom] = (type ?? throw new ArgumentNullException(nameof(type)), tableau);
        // The returned builder is empty, so no spec can be set on a field. Finish never asks for
        // one, whereas Revit requires a spec on floating-point fields before Finish succeeds.
        return new FieldBuilder();
    }
}

public partial class FieldBuilder
{
    internal FieldBuilder() { }
}

public partial class Entity
{
    readonly Dictionary<string, object> _valeurs = new();
    internal Entity() { }
    public Entity(Schema schema) { Schema = schema ?? throw new ArgumentNullException(nameof(schema)); }
    internal Schema Schema { get; private set; }
    public bool IsValid() => Schema != null;

    public FieldType Get<FieldType>(string fieldName)
    {
        Verifier(fieldName, typeof(FieldType));
        if (_valeurs.TryGetValue(fieldName, out var v)) return v is System.Collections.IList l ? (FieldType)Copier(l) : (FieldType)v;
        var (type, tableau) = Schema.Champs[fieldName];
        if (tableau) return (FieldType)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
        return type == typeof(ElementId) ? (FieldType)(object)ElementId.InvalidElementId : default;
    }

    public void Set<FieldType>(string fieldName, FieldType value)
    {
        Verifier(fieldName, typeof(FieldType));
        _valeurs[fieldName] = value is System.Collections.IList l ? Copier(l) : value;
    }

    // Champ simple : le type du champ ; champ tableau : IList<type du champ>.
    void Verifier(string nom, Type t)
    {
        if (!IsValid()) throw new InvalidOperationException("The entity is not valid.");
        if (nom == null || !Schema.Champs.TryGetValue(nom, out var c)) throw new ArgumentException($"The schema has no field \"{nom}\".");
        var attendu = c.Tableau ? typeof(IList<>).MakeGenericType(c.Type) : c.Type;
        if (t != attendu) throw new ArgumentException($"The field \"{nom}\" is of type {attendu.Name}, not {t.Name}.");
    }

    static object Copier(System.Collections.IList l)
    {
        var c = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(l.GetType().GetGenericArguments().FirstOrDefault()
                ?? l.GetType().GetElementType() ?? typeof(object)));
        foreach (var x in l) c.Add(x);
        return c;
    }

    internal Entity Copie()
    {
        var e = new Entity { Schema = Schema };
        foreach (var (k, v) in _valeurs) e._valeurs[k] = v is System.Collections.IList l ? Copier(l) : v;
        return e;
    }
}
