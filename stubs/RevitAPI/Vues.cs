// Stand-in for the Revit API (RevitAPI.dll): views, view types, sheets, viewports and schedules placed on sheets.
namespace Autodesk.Revit.DB;

public partial class View : Element
{
    internal View() { }
    ElementId _gabarit = ElementId.InvalidElementId;
    public int Scale { get; set; } = 100;
    public bool IsTemplate { get; internal set; }
    public ElementId AssociatedAssemblyInstanceId { get; internal set; } = ElementId.InvalidElementId;
    public override string Name { get => base.Name; set { VerifierNom(value); base.Name = value; } }

    public ElementId ViewTemplateId
    {
        get => _gabarit;
        set
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (value != ElementId.InvalidElementId && !IsValidViewTemplate(value)) throw new ArgumentException("Not a valid template for this view.");
            _gabarit = value;
        }
    }

    public bool IsValidViewTemplate(ElementId templateId) =>
        Document?.GetElement(templateId) is View t && t.IsTemplate && t != this && t.GetType() == GetType();

    // Un nom de vue est unique parmi les vues de même genre.
    internal virtual void VerifierNom(string nom)
    {
        Noms.Verifier(nom);
        if (Document != null && Document.Tous.OfType<View>().Any(v => v != this && v.GetType() == GetType() && v.Name == nom))
            throw new ArgumentException($"The view name \"{nom}\" is already in use.");
    }

    internal static string NomParDefaut(Document doc, string prefixe) => Noms.Suivant(doc.Tous.OfType<View>().Select(v => v.Name), prefixe);
}

public partial class View3D : View
{
    internal View3D() { }
}

public partial class ViewDrafting : View
{
    internal ViewDrafting() { }
    public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Drafting })
            throw new ArgumentException("viewFamilyTypeId is not a drafting view family type.");
        return document.Ajouter(new ViewDrafting
        {
            Category = document.Settings.Categories[BuiltInCategory.OST_Views], TypeId = viewFamilyTypeId,
            NomBrut = NomParDefaut(document, "Drafting "),
        });
    }
}

public partial class ViewFamilyType : ElementType
{
    internal ViewFamilyType() { }
    public ViewFamily ViewFamily { get; internal set; }
}

public partial class ViewSheet : View
{
    internal ViewSheet() { }
    string _numero = "";
    /// <summary>
    /// This stub always gives false, so no sheet is a placeholder, unlike Revit, where placeholder
    /// sheets exist and report true.
    /// </summary>
    public bool IsPlaceholder => false;
    public string SheetNumber
    {
        get => _numero;
        set
        {
            Noms.Verifier(value);
            if (Document != null && Document.Tous.OfType<ViewSheet>().Any(s => s != this && string.Equals(s.SheetNumber, value, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"The sheet number \"{value}\" is already in use.");
            _numero = value;
        }
    }
    internal override void VerifierNom(string nom) => Noms.Verifier(nom); // des feuilles peuvent porter le même nom

    // La feuille reçoit une instance du cartouche quand un type de cartouche est donné.
    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        FamilySymbol cartouche = null;
        if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
        {
            cartouche = document.GetElement(titleBlockTypeId) as FamilySymbol;
            if (cartouche?.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks) throw new ArgumentException("titleBlockTypeId is not a title block type.");
        }
        var numero = Noms.Suivant(document.Tous.OfType<ViewSheet>().Select(s => s.SheetNumber), "A", 101);
        var feuille = document.Ajouter(new ViewSheet { Category = document.Settings.Categories[BuiltInCategory.OST_Sheets], NomBrut = "Unnamed", _numero = numero });
        if (cartouche != null)
            document.Ajouter(new FamilyInstance { Category = cartouche.Category, TypeId = cartouche.Id, OwnerViewId = feuille.Id });
        return feuille;
    }
}

public partial class Viewport : Element
{
    internal Viewport() { }
    internal XYZ Centre;
    public ElementId SheetId { get; internal set; }
    public ElementId ViewId { get; internal set; }

    /// <summary>
    /// This stub refuses any view already on a sheet, with no exception for legends, which Revit
    /// lets you place on several sheets.
    /// </summary>
    public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
        document.GetElement(viewSheetId) is ViewSheet
        && document.GetElement(viewId) is View v && v is not ViewSheet && v is not ViewSchedule && !v.IsTemplate
        && !document.Tous.OfType<Viewport>().Any(p => p.ViewId == viewId);

    public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
    {
        if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new ArgumentException("The view cannot be added to the sheet.");
        return document.Ajouter(new Viewport
        {
            Category = document.Settings.Categories[BuiltInCategory.OST_Viewports], OwnerViewId = viewSheetId, SheetId = viewSheetId, ViewId = viewId,
            Centre = point ?? throw new ArgumentNullException(nameof(point)),
        });
    }
    internal override bool DependDe(ElementId id) => base.DependDe(id) || ViewId == id;
    internal override void Transformer(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur) => Centre = point(Centre);
}

public partial class ScheduleSheetInstance : Element
{
    internal ScheduleSheetInstance() { }
    internal XYZ Position;
    public ElementId ScheduleId { get; internal set; }

    public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
    {
        if (document.GetElement(viewSheetId) is not ViewSheet) throw new ArgumentException("viewSheetId is not a sheet.");
        if (document.GetElement(scheduleId) is not ViewSchedule { IsTemplate: false }) throw new ArgumentException("scheduleId is not a schedule.");
        return document.Ajouter(new ScheduleSheetInstance
        {
            Category = document.Settings.Categories[BuiltInCategory.OST_ScheduleGraphics], OwnerViewId = viewSheetId, ScheduleId = scheduleId,
            Position = origin ?? throw new ArgumentNullException(nameof(origin)),
        });
    }
    internal override bool DependDe(ElementId id) => base.DependDe(id) || ScheduleId == id;
    internal override void Transformer(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur) => Position = point(Position);
}
