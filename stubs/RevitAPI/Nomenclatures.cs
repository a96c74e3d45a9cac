// Stand-in for the Revit API (RevitAPI.dll): schedules, their definition (fields, filters, sorting) and assembly schedules.
namespace Autodesk.Revit.DB;

public partial class ViewSchedule : View
{
    internal ViewSchedule() { }
    public ScheduleDefinition Definition { get; internal set; }
}

public static partial class AssemblyViewUtils
{
    public static ViewSchedule CreatePartList(Document document, ElementId assemblyInstanceId) =>
        Creer(document, assemblyInstanceId, ElementId.InvalidElementId, "Part List ");

    public static ViewSchedule CreateSingleCategorySchedule(Document document, ElementId assemblyInstanceId, ElementId scheduleCategoryId)
    {
        var cat = document.Settings.Categories.Trouver(scheduleCategoryId) ?? throw new ArgumentException("scheduleCategoryId is not a category of the document.");
        return Creer(document, assemblyInstanceId, cat.Id, cat.Name + " Schedule ");
    }

    static ViewSchedule Creer(Document doc, ElementId asm, ElementId categorie, string prefixe)
    {
        if (doc.GetElement(asm) is not AssemblyInstance) throw new ArgumentException("assemblyInstanceId is not an assembly instance.");
        return doc.Ajouter(new ViewSchedule
        {
            Category = doc.Settings.Categories[BuiltInCategory.OST_Schedules], AssociatedAssemblyInstanceId = asm,
            NomBrut = View.NomParDefaut(doc, prefixe), Definition = new ScheduleDefinition { Doc = doc, Categorie = categorie },
        });
    }
}

public partial class ScheduleDefinition
{
    internal ScheduleDefinition() { }
    internal Document Doc;
    internal ElementId Categorie = ElementId.InvalidElementId; // invalide : toutes catégories (liste des pièces)
    readonly List<ScheduleField> _champs = new();
    readonly List<ScheduleFilter> _filtres = new();
    readonly List<ScheduleSortGroupField> _tris = new();
    int _prochain;

    public bool IsItemized { get; set; } = true;
    public bool ShowGrandTotal { get; set; }
    public bool ShowGrandTotalTitle { get; set; }
    public bool ShowGrandTotalCount { get; set; }

    // Ce que la nomenclature peut montrer : le nombre, la longueur, et les paramètres partagés liés à sa catégorie.
    public IList<SchedulableField> GetSchedulableFields()
    {
        // Real Revit also offers the category's built-in parameters and other field types. This
        // stub returns only Count and Length plus shared parameters bound to the category, so
        // AddField rejects any other field.
        var l = new List<SchedulableField>
        {
            new() { FieldType = ScheduleFieldType.Count, ParameterId = ElementId.InvalidElementId, Nom = "Count" },
            new() { FieldType = ScheduleFieldType.Instance, ParameterId = new ElementId(BuiltInParameter.CURVE_ELEM_LENGTH), Nom = "Length" },
        };
        var cat = Doc.Settings.Categories.Trouver(Categorie);
        foreach (var (g, cats) in Doc.ParameterBindings.Liens)
            if ((Categorie == ElementId.InvalidElementId || cats.Contains(cat)) && SharedParameterElement.Lookup(Doc, g) is { } p)
                l.Add(new SchedulableField { FieldType = ScheduleFieldType.Instance, ParameterId = p.Id, Nom = p.Name });
        return l;
    }

    public int GetFieldCount() => _champs.Count;
    public ScheduleField GetField(int index) => _champs[index];
    public ScheduleField GetField(ScheduleFieldId fieldId) => _champs.FirstOrDefault(f => f.FieldId == fieldId) ?? throw new ArgumentException("No such field.");
    public IList<ScheduleFieldId> GetFieldOrder() => _champs.Select(f => f.FieldId).ToList();

    public ScheduleField AddField(SchedulableField schedulableField)
    {
        if (schedulableField == null || !GetSchedulableFields().Any(s => s.FieldType == schedulableField.FieldType && s.ParameterId == schedulableField.ParameterId))
            throw new ArgumentException("The field cannot be added to this schedule.");
        var f = new ScheduleField
        {
            FieldId = new ScheduleFieldId(_prochain++), FieldType = schedulableField.FieldType,
            ParameterId = schedulableField.ParameterId, ColumnHeading = schedulableField.Nom,
        };
        _champs.Add(f);
        return f;
    }

    // Retirer un champ retire aussi ses filtres et ses tris.
    public void RemoveField(int index)
    {
        var id = _champs[index].FieldId;
        _champs.RemoveAt(index);
        _filtres.RemoveAll(f => f.FieldId == id);
        _tris.RemoveAll(t => t.FieldId == id);
    }

    public void AddFilter(ScheduleFilter filter) { Verifier(filter?.FieldId); _filtres.Add(filter); }
    public int GetFilterCount() => _filtres.Count;
    public ScheduleFilter GetFilter(int index) => _filtres[index];
    public void RemoveFilter(int index) => _filtres.RemoveAt(index);

    public void AddSortGroupField(ScheduleSortGroupField sortGroupField) { Verifier(sortGroupField?.FieldId); _tris.Add(sortGroupField); }
    public int GetSortGroupFieldCount() => _tris.Count;
    public ScheduleSortGroupField GetSortGroupField(int index) => _tris[index];
    public void RemoveSortGroupField(int index) => _tris.RemoveAt(index);

    void Verifier(ScheduleFieldId id)
    {
        if (id == null || !_champs.Any(f => f.FieldId == id)) throw new ArgumentException("The field is not in the schedule.");
    }
}

public partial class ScheduleFieldId : IEquatable<ScheduleFieldId>
{
    internal readonly int Valeur;
    internal ScheduleFieldId(int valeur) { Valeur = valeur; }
    public bool Equals(ScheduleFieldId other) => other is not null && other.Valeur == Valeur;
    public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
    public override int GetHashCode() => Valeur;
    public static bool operator ==(ScheduleFieldId left, ScheduleFieldId right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(ScheduleFieldId left, ScheduleFieldId right) => !(left == right);
}

public partial class SchedulableField
{
    internal SchedulableField() { }
    internal string Nom;
    public ScheduleFieldType FieldType { get; internal set; }
    public ElementId ParameterId { get; internal set; }
}

public partial class ScheduleField
{
    internal ScheduleField() { }
    public ScheduleFieldId FieldId { get; internal set; }
    public ScheduleFieldType FieldType { get; internal set; }
    public ElementId ParameterId { get; internal set; }
    public string ColumnHeading { get; set; }
    public bool IsHidden { get; set; }
    public ScheduleFieldDisplayType DisplayType { get; set; }
}

public partial class ScheduleFilter
{
    object _valeur;
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { _valeur = value; }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType) { _valeur = value; }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType) { _valeur = value; }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType) { _valeur = value; }
    public ScheduleFieldId FieldId { get; set; }
    public ScheduleFilterType FilterType { get; set; }
    public bool IsStringValue => _valeur is string;
    public bool IsDoubleValue => _valeur is double;
    public bool IsIntegerValue => _valeur is int;
    public bool IsElementIdValue => _valeur is ElementId;
    public string GetStringValue() => _valeur as string ?? throw new InvalidOperationException("The filter has no string value.");
    public double GetDoubleValue() => _valeur is double d ? d : throw new InvalidOperationException("The filter has no double value.");
    public int GetIntegerValue() => _valeur is int i ? i : throw new InvalidOperationException("The filter has no integer value.");
    public ElementId GetElementIdValue() => _valeur as ElementId ?? throw new InvalidOperationException("The filter has no ElementId value.");
}

public partial class ScheduleSortGroupField
{
    public ScheduleSortGroupField(ScheduleFieldId fieldId) : this(fieldId, ScheduleSortOrder.Ascending) { }
    public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }
    public ScheduleFieldId FieldId { get; set; }
    public ScheduleSortOrder SortOrder { get; set; }
    public bool ShowHeader { get; set; }
    public bool ShowFooter { get; set; }
    public bool ShowFooterTitle { get; set; }
    public bool ShowFooterCount { get; set; }
    public bool ShowBlankLine { get; set; }
}
