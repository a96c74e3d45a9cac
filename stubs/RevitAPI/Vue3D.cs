// Stand-in for the Revit API (RevitAPI.dll): 3D views and their orientation, graphic overrides, hidden elements and
// categories, plan views, sketch planes and model lines, assembly views and members, family documents and their loading.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    // Plans de référence nommés d'une famille : Left / Right sont les bouts d'une famille à base de ligne.
    public enum FamilyInstanceReferenceType { Left = 3, Right = 4 }

    public partial class Element
    {
        public ElementId GetTypeId() => TypeId;
        public bool IsHidden(View view) => view != null && view.Caches.Contains(Id);
    }

    public partial class View
    {
        internal readonly Dictionary<ElementId, OverrideGraphicSettings> Surcharges = new();
        internal readonly HashSet<ElementId> Caches = new();             // éléments masqués dans la vue
        internal readonly HashSet<ElementId> CategoriesCachees = new();
        internal HashSet<ElementId> Isoles;                              // isolement temporaire en cours

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Existants(new[] { elementId });
            Surcharges[elementId] = (overrideGraphicSettings ?? throw new ArgumentNullException(nameof(overrideGraphicSettings))).Copie();
        }
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            Surcharges.TryGetValue(elementId, out var o) ? o.Copie() : new OverrideGraphicSettings();

        public void HideElements(ICollection<ElementId> elementIds) => Caches.UnionWith(Existants(elementIds));
        public void UnhideElements(ICollection<ElementId> elementIds) => Caches.ExceptWith(Existants(elementIds));

        public bool GetCategoryHidden(ElementId categoryId) => CategoriesCachees.Contains(categoryId);
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (Document?.Settings.Categories.Trouver(categoryId) == null) throw new ArgumentException("categoryId is not a category of the document.");
            if (hide) CategoriesCachees.Add(categoryId); else CategoriesCachees.Remove(categoryId);
        }

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => Isoles = Existants(elementIds).ToHashSet();

        // Les éléments du modèle hors de l'isolement deviennent masqués ; ceux créés ensuite restent visibles.
        public void ConvertTemporaryHideIsolateToPermanent()
        {
            if (Isoles == null) return;
            Caches.UnionWith(Document.Tous.Where(e => e.OwnerViewId == ElementId.InvalidElementId && e.Category != null
                                                      && e is not ElementType && e is not View && !Isoles.Contains(e.Id)).Select(e => e.Id));
            Isoles = null;
        }

        List<ElementId> Existants(IEnumerable<ElementId> ids)
        {
            var l = ids?.ToList() ?? throw new ArgumentNullException(nameof(ids));
            if (l.Count == 0 || l.Any(id => Document?.GetElement(id) == null)) throw new ArgumentException("An element does not exist in the document.");
            return l;
        }
    }

    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        public Color ProjectionLineColor { get; private set; }   // null : pas de surcharge

        /// <summary>
        /// The transparency is range-checked but not stored, so nothing can read it back, unlike
        /// Revit, where the settings keep it.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(transparency));
            return this;
        }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color ?? throw new ArgumentNullException(nameof(color)); return this; }
        /// <summary>
        /// Only the null check is made. The pattern is not stored, unlike Revit, where it becomes
        /// the override's projection line pattern.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId linePatternId) => linePatternId != null ? this : throw new ArgumentNullException(nameof(linePatternId));
        internal OverrideGraphicSettings Copie() => (OverrideGraphicSettings)MemberwiseClone();
    }

    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            if (eyePosition == null || upDirection == null || forwardDirection == null) throw new ArgumentNullException();
            if (Math.Abs(upDirection.Norme() - 1) > 1e-6 || Math.Abs(forwardDirection.Norme() - 1) > 1e-6 || Math.Abs(upDirection.Scalaire(forwardDirection)) > 1e-6)
                throw new ArgumentException("The up and forward directions must be unit vectors at right angles.");
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public partial class View3D
    {
        // L'orientation d'une vue neuve : isométrique, vue du Sud-Est, au-dessus.
        ViewOrientation3D _orientation = new(XYZ.Origine, new XYZ(-1, 1, 2).Fois(1 / Math.Sqrt(6)), new XYZ(-1, 1, -1).Fois(1 / Math.Sqrt(3)));
        internal bool IsLocked { get; private set; }
        public ViewOrientation3D GetOrientation() => _orientation;
        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            if (IsLocked) throw new InvalidOperationException("The view is locked.");
            _orientation = newViewOrientation3D ?? throw new ArgumentNullException(nameof(newViewOrientation3D));
        }
        public void SaveOrientationAndLock() => IsLocked = true;

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional })
                throw new ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            return document.Ajouter(new View3D
            {
                Category = document.Settings.Categories[BuiltInCategory.OST_Views], TypeId = viewFamilyTypeId, NomBrut = NomParDefaut(document, "3D View "),
            });
        }
    }

    public partial class ViewPlan : View
    {
        internal ViewPlan() { }
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.FloorPlan })
                throw new ArgumentException("viewFamilyTypeId is not a floor plan view family type.");
            var niveau = document.GetElement(levelId) as Level ?? throw new ArgumentException("levelId is not a level.");
            var nom = document.Tous.OfType<ViewPlan>().Any(v => v.Name == niveau.Name) ? NomParDefaut(document, niveau.Name + " ") : niveau.Name;
            return document.Ajouter(new ViewPlan { Category = document.Settings.Categories[BuiltInCategory.OST_Views], TypeId = viewFamilyTypeId, NomBrut = nom });
        }
    }

    public static partial class AssemblyViewUtils
    {
        public static View3D Create3DOrthographic(Document document, ElementId assemblyInstanceId)
        {
            if (document.GetElement(assemblyInstanceId) is not AssemblyInstance) throw new ArgumentException("assemblyInstanceId is not an assembly instance.");
            var type = document.Tous.OfType<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            return document.Ajouter(new View3D
            {
                Category = document.Settings.Categories[BuiltInCategory.OST_Views], TypeId = type.Id,
                AssociatedAssemblyInstanceId = assemblyInstanceId, NomBrut = View.NomParDefaut(document, "3D Ortho "),
            });
        }
    }

    public partial class AssemblyInstance
    {
        public void AddMemberIds(ICollection<ElementId> memberIds)
        {
            var membres = (memberIds ?? throw new ArgumentNullException(nameof(memberIds)))
                .Select(id => Document.GetElement(id) ?? throw new ArgumentException("An element does not exist in the document.")).ToList();
            if (membres.Any(e => e.AssemblyInstanceId != ElementId.InvalidElementId && e.AssemblyInstanceId != Id))
                throw new ArgumentException("An element already belongs to another assembly.");
            foreach (var e in membres.Where(e => e.AssemblyInstanceId != Id))
            {
                e.AssemblyInstanceId = Id;
                Membres.Add(e.Id);
                Document.Noter(() => { e.AssemblyInstanceId = ElementId.InvalidElementId; Membres.Remove(e.Id); });
            }
        }
    }

    public partial class Plane
    {
        internal Plane() { }
        public XYZ Normal { get; private set; }
        public XYZ Origin { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal == null || origin == null) throw new ArgumentNullException();
            if (normal.Norme() < 1e-9) throw new ArgumentException("The normal is a zero vector.");
            return new Plane { Normal = normal.Fois(1 / normal.Norme()), Origin = origin };
        }
    }

    public partial class SketchPlane : Element
    {
        internal SketchPlane() { }
        internal Plane Plan;
        public static SketchPlane Create(Document document, Plane plane) =>
            document.Ajouter(new SketchPlane { Plan = plane ?? throw new ArgumentNullException(nameof(plane)) });
    }

    public partial class ModelCurve : CurveElement
    {
        internal ModelCurve() { }
        public GraphicsStyle Subcategory { get; set; } // dans un document de famille : la sous-catégorie de la ligne
        internal ElementId PlanId;
        internal override bool DependDe(ElementId id) => base.DependDe(id) || PlanId == id;
    }

    public partial class FamilyInstance
    {
        internal Curve Courbe; // l'instance d'une famille à base de ligne

        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) =>
            Courbe != null && referenceType is FamilyInstanceReferenceType.Left or FamilyInstanceReferenceType.Right
                ? new List<Reference> { new(this) { Extremite = referenceType == FamilyInstanceReferenceType.Left ? 0 : 1 } }
                : new List<Reference>();
    }

    // Plan de référence d'un document de famille.
    public partial class ReferencePlane : Element
    {
        internal ReferencePlane() { }
        internal Plane Plan;
        public Plane GetPlane() => Plan;
        public Reference GetReference() => new(this);
    }

    public partial class Family : Element
    {
        internal Family() { }
        internal Document Source; // le document de famille chargé
        public Category FamilyCategory { get; set; }
        public ISet<ElementId> GetFamilySymbolIds() =>
            Document.Tous.OfType<FamilySymbol>().Where(s => s.FamilyName == Name && s.Category == FamilyCategory).Select(s => s.Id).ToHashSet();
    }

    public partial class Document
    {
        public Family OwnerFamily { get; internal set; }
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate => OwnerFamily == null ? null : new(this);

        // La famille chargée, telle qu'enregistrée : son document de famille.
        public Document EditFamily(Family loadedFamily) =>
            (loadedFamily ?? throw new ArgumentNullException(nameof(loadedFamily))).Source ?? throw new ArgumentException("The family cannot be edited.");

        /// <summary>
        /// Nothing is closed and saveModified is ignored, so the document stays usable here, unlike
        /// Revit, where a closed document can no longer be used.
        /// </summary>
        public bool Close(bool saveModified)
        {
            if (Application.Actif == this) throw new InvalidOperationException("The active document cannot be closed.");
            return true;
        }

        // Le fichier est une famille enregistrée pendant la session (SaveAs d'un document de famille) : la famille, ses
        // sous-catégories et un type du nom de la famille arrivent dans le projet. Faux si la famille y est déjà.
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            var chemin = Path.GetFullPath(filename ?? throw new ArgumentNullException(nameof(filename)));
            var source = Application.Familles.LastOrDefault(d => string.Equals(d.PathName, chemin, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("The file is not a family file.");
            var nom = Path.GetFileNameWithoutExtension(chemin);
            if (Tous.OfType<Family>().Any(f => f.Name == nom)) return false;
            var cat = Settings.Categories[source.OwnerFamily.FamilyCategory.BuiltInCategory];
            foreach (var sous in source.OwnerFamily.FamilyCategory.SubCategories.Carte.Values.Where(s => !cat.SubCategories.Contains(s.Name)))
                Settings.Categories.NewSubcategory(cat, sous.Name).LineColor = sous.LineColor;
            family = Ajouter(new Family { NomBrut = nom, FamilyCategory = cat, Source = source });
            Ajouter(new FamilySymbol { NomFamille = nom, NomBrut = nom, Category = cat });
            return true;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public abstract partial class ItemFactoryBase
    {
        internal readonly DB.Document _doc;
        internal ItemFactoryBase(DB.Document doc) { _doc = doc; }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            if (geometryCurve == null || sketchPlane == null || _doc.GetElement(sketchPlane.Id) != sketchPlane) throw new ArgumentException("Invalid curve or sketch plane.");
            var plan = sketchPlane.Plan;
            if (new[] { 0, 1 }.Any(i => Math.Abs((geometryCurve.Bout(i) - plan.Origin).Scalaire(plan.Normal)) > ApplicationServices.Application.Tolerance))
                throw new ArgumentException("Curve must be in the plane.");
            return _doc.Ajouter(new ModelCurve { Category = _doc.Settings.Categories[BuiltInCategory.OST_Lines], Courbe = geometryCurve, PlanId = sketchPlane.Id });
        }

        // Un alignement verrouillé entre un plan de référence et un bout de ligne qui s'y trouve.
        public Dimension NewAlignment(View view, Reference reference1, Reference reference2)
        {
            var refs = Dimension.Verifier(_doc, view, new[] { reference1, reference2 });
            var plan = refs.Select(r => _doc.GetElement(r)).OfType<ReferencePlane>().FirstOrDefault()?.Plan;
            var bout = refs.FirstOrDefault(r => r.Extremite >= 0 && _doc.GetElement(r) is CurveElement);
            if (plan == null || bout == null
                || Math.Abs((((CurveElement)_doc.GetElement(bout)).Courbe.Bout(bout.Extremite) - plan.Origin).Scalaire(plan.Normal)) > ApplicationServices.Application.Tolerance)
                throw new ArgumentException("The references are not aligned.");
            return _doc.Ajouter(new Dimension { Category = _doc.Settings.Categories[BuiltInCategory.OST_Dimensions], OwnerViewId = view.Id, Refs = refs });
        }
    }

    public partial class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(DB.Document doc) : base(doc) { }
    }

    public partial class Document
    {

        // Instance d'une famille à base de ligne, le long de la courbe.
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (symbol == null || _doc.GetElement(symbol.Id) != symbol) throw new ArgumentException("The symbol is not in the document.");
            if (!symbol.IsActive) throw new ArgumentException("The symbol is not active.");
            if (level == null || _doc.GetElement(level.Id) != level) throw new ArgumentException("The level is not in the document.");
            if (curve == null) throw new ArgumentNullException(nameof(curve));
            // This stub ignores structuralType, unlike Revit, where it sets the structural type of
            // the new instance.
            return _doc.Ajouter(new FamilyInstance { Category = symbol.Category, TypeId = symbol.Id, Courbe = curve, Position = curve.Bout(0) });
        }

    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        internal readonly List<Document> Familles = new(); // documents de famille ouverts pendant la session

        // Stand-in only: no template is read; every family document starts as an empty generic model with its
        // « Ref. Level » plan, and the end reference planes of a line-based one.
        public string FamilyTemplatePath => Path.Combine(Path.GetTempPath(), "Family Templates");

        public Document NewFamilyDocument(string templateFileName)
        {
            if (string.IsNullOrEmpty(templateFileName) || !templateFileName.EndsWith(".rft", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("templateFileName is not a family template.");
            var actif = Actif;
            var d = new Document("Family" + (Familles.Count + 1), this);
            Actif = actif; // un document de famille créé ainsi ne devient pas le document actif
            d.OwnerFamily = d.Ajouter(new Family { FamilyCategory = d.Settings.Categories[BuiltInCategory.OST_GenericModel] });
            var plan = d.Tous.OfType<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.FloorPlan);
            d.Ajouter(new ViewPlan { Category = d.Settings.Categories[BuiltInCategory.OST_Views], TypeId = plan.Id, NomBrut = "Ref. Level" });
            // Un gabarit à base de ligne : ses deux plans de bout, à 0 et à sa longueur par défaut (1000 mm).
            if (templateFileName.Contains("line based", StringComparison.OrdinalIgnoreCase))
                foreach (var x in new[] { 0, 1000 / 304.8 })
                    d.Ajouter(new ReferencePlane { Plan = Plane.CreateByNormalAndOrigin(XYZ.BasisX, new XYZ(x, 0, 0)) });
            Familles.Add(d);
            return d;
        }
    }
}
