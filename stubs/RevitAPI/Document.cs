// Stand-in for the Revit API (RevitAPI.dll): the document, its categories, transactions, collector, exports, creation calls.
using System.Text;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        internal readonly Guid Episode = Guid.NewGuid();
        internal readonly SortedDictionary<long, Element> Elements = new();
        internal List<Action> Journal; // annulations de la transaction ouverte
        long _prochainId = 1;

        // Stand-in only: a new project, as Revit's default template has it for what the add-in needs; it becomes the application's active document.
        public Document(string title = "Projet", Application application = null)
        {
            Title = title ?? "";
            Application = application ?? new Application();
            Settings = new Settings(this);
            ParameterBindings = new BindingMap(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            Category Cat(BuiltInCategory b) => Settings.Categories[b];
            Ajouter(new ViewFamilyType { ViewFamily = ViewFamily.Drafting, NomFamille = "Drafting View", NomBrut = "Drafting View" });
            Ajouter(new ViewFamilyType { ViewFamily = ViewFamily.ThreeDimensional, NomFamille = "3D View", NomBrut = "3D View" });
            Ajouter(new ViewFamilyType { ViewFamily = ViewFamily.FloorPlan, NomFamille = "Floor Plan", NomBrut = "Floor Plan" });
            Ajouter(new TextNoteType { Category = Cat(BuiltInCategory.OST_TextNotes), NomFamille = "Text", NomBrut = "2.5mm Arial" });
            Ajouter(new DimensionType { Category = Cat(BuiltInCategory.OST_Dimensions), StyleType = DimensionStyleType.Linear, NomFamille = "Linear Dimension Style", NomBrut = "Linear - 2.5mm Arial" });
            Ajouter(new DimensionType { Category = Cat(BuiltInCategory.OST_Dimensions), StyleType = DimensionStyleType.Angular, NomFamille = "Angular Dimension Style", NomBrut = "Angular - 2.5mm Arial" });
            var plein = Ajouter(new FillPatternElement { NomBrut = "<Solid fill>", Motif = new FillPattern { IsSolidFill = true } });
            Ajouter(new FilledRegionType { Category = Cat(BuiltInCategory.OST_DetailComponents), NomFamille = "Filled region", NomBrut = "Solid Black", ForegroundPatternId = plein.Id });
            GabaritTuyauterie();
            Application.Actif = this;
        }

        public string Title { get; private set; }
        public string PathName { get; private set; } = "";
        /// <summary>
        /// SaveAs writes no file in this stub and only stores the full path and takes the title
        /// from the file name, unlike Revit, which saves the project to disk.
        /// </summary>
        public void SaveAs(string filepath)
        {
            PathName = Path.GetFullPath(filepath);
            Title = Path.GetFileNameWithoutExtension(filepath);
        }
        public Application Application { get; }
        public Settings Settings { get; }
        public BindingMap ParameterBindings { get; }
        public Autodesk.Revit.Creation.Document Create { get; }

        public Element GetElement(ElementId id) => id != null && Elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.Cible);
        /// <summary>
        /// Regenerate does nothing in this stub, unlike Revit, which updates the model's geometry
        /// and the data that depends on it, so values read after a change are the same with or
        /// without this call.
        /// </summary>
        public void Regenerate() { }

        // Supprime l'élément et ce qui en dépend (éléments de la vue, instances du type, membres du groupe…).
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            if (GetElement(elementId) == null) throw new ArgumentException("The element does not exist in the document.");
            var supprimes = new List<ElementId>();
            var aFaire = new Queue<ElementId>(new[] { elementId });
            while (aFaire.Count > 0)
            {
                var id = aFaire.Dequeue();
                if (!Elements.Remove(id.Value, out var e)) continue;
                supprimes.Add(id);
                Noter(() => Elements[id.Value] = e);
                foreach (var d in Elements.Values.Where(x => x.DependDe(id)).ToList()) aFaire.Enqueue(d.Id);
            }
            return supprimes;
        }

        // Exports : un petit fichier texte par vue qui nomme la vue et liste ses éléments.
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            // DWGExportOptions, MergedViews included, is ignored here, unlike Revit, which writes
            // real drawings shaped by those options; with one view the file takes the given name,
            // with several each file is the name followed by a dash and the view name.
            var vues = VuesAExporter(views);
            foreach (var v in vues)
                EcrireExport(Path.Combine(folder, Fichier(vues.Count == 1 ? name : name + "-" + v.Name) + ".dwg"), "DWG", new[] { v });
            return true;
        }

        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            // Only Combine and FileName are read from the options in this stub, and an empty
            // FileName falls back to the document title. Paper format, orientation, zoom and the
            // hide flags are ignored, unlike Revit, which applies them to the printed pages.
            var vues = VuesAExporter(viewIds);
            if (options.Combine)
                EcrireExport(Path.Combine(folder, Fichier(string.IsNullOrEmpty(options.FileName) ? Title : options.FileName) + ".pdf"), "PDF", vues);
            else
                foreach (var v in vues) EcrireExport(Path.Combine(folder, Fichier(v.Name) + ".pdf"), "PDF", new[] { v });
            return true;
        }

        List<View> VuesAExporter(IEnumerable<ElementId> ids)
        {
            var vues = (ids ?? throw new ArgumentNullException(nameof(ids))).Select(id => GetElement(id) as View ?? throw new ArgumentException("Only views can be exported.")).ToList();
            return vues.Count > 0 ? vues : throw new ArgumentException("No view to export.");
        }

        void EcrireExport(string chemin, string format, IEnumerable<View> vues)
        {
            var sb = new StringBuilder($"Revit stand-in export ({format})\n");
            foreach (var v in vues)
            {
                sb.Append($"View: {v.Name} ({v.Id}, {v.GetType().Name})\n");
                foreach (var e in Tous.Where(e => e.OwnerViewId == v.Id))
                    sb.Append($"  {e.Id} {e.GetType().Name} {e.Category?.Name} {e.Name}\n");
            }
            File.WriteAllText(chemin, sb.ToString());
        }

        static string Fichier(string nom) => string.Concat(nom.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

        internal IEnumerable<Element> Tous => Elements.Values;
        internal ElementId NouvelId() => new(_prochainId++);
        internal void Noter(Action annuler) => Journal?.Add(annuler);
        internal T Ajouter<T>(T e) where T : Element
        {
            e.Id = NouvelId();
            e.Document = this;
            Elements.Add(e.Id.Value, e);
            Noter(() => Elements.Remove(e.Id.Value));
            return e;
        }
    }

    public partial class Settings
    {
        internal Settings(Document doc) { Categories = new Categories(doc); }
        public Categories Categories { get; }
    }

    public partial class Categories
    {
        readonly Document _doc;
        internal readonly Dictionary<BuiltInCategory, Category> Racines = new();
        internal Categories(Document doc)
        {
            _doc = doc;
            foreach (var (b, nom, liable) in new (BuiltInCategory, string, bool)[]
            {
                (BuiltInCategory.OST_Lines, "Lines", false), (BuiltInCategory.OST_PipeCurves, "Pipes", true),
                (BuiltInCategory.OST_PipeFitting, "Pipe Fittings", true), (BuiltInCategory.OST_PipeAccessory, "Pipe Accessories", true),
                (BuiltInCategory.OST_GenericModel, "Generic Models", true), (BuiltInCategory.OST_FabricationPipework, "MEP Fabrication Pipework", true),
                (BuiltInCategory.OST_TitleBlocks, "Title Blocks", true), (BuiltInCategory.OST_Views, "Views", true),
                (BuiltInCategory.OST_Sheets, "Sheets", true), (BuiltInCategory.OST_Dimensions, "Dimensions", false),
                (BuiltInCategory.OST_TextNotes, "Text Notes", false), (BuiltInCategory.OST_DetailComponents, "Detail Items", true),
                (BuiltInCategory.OST_GenericAnnotation, "Generic Annotations", true), (BuiltInCategory.OST_IOSDetailGroups, "Detail Groups", false),
                (BuiltInCategory.OST_IOSModelGroups, "Model Groups", false), (BuiltInCategory.OST_Assemblies, "Assemblies", true),
                (BuiltInCategory.OST_Schedules, "Schedules", false), (BuiltInCategory.OST_Viewports, "Viewports", false),
                (BuiltInCategory.OST_ScheduleGraphics, "Schedule Graphics", false),
            })
                Racines[b] = new Category { Doc = doc, Id = new ElementId(b), Name = nom, BuiltInCategory = b, AllowsBoundParameters = liable };
        }

        public Category this[BuiltInCategory categoryId] => Racines.TryGetValue(categoryId, out var c) ? c : null;

        public Category NewSubcategory(Category parentCategory, string name)
        {
            if (parentCategory == null || parentCategory.Mere != null) throw new ArgumentException("A subcategory needs a top-level category.");
            Noms.Verifier(name);
            if (parentCategory.SubCategories.Contains(name)) throw new ArgumentException($"The subcategory \"{name}\" already exists.");
            var sous = new Category { Doc = _doc, Id = _doc.NouvelId(), Name = name, Mere = parentCategory };
            parentCategory.SubCategories.Carte[name] = sous;
            _doc.Noter(() => parentCategory.SubCategories.Carte.Remove(name));
            return sous;
        }

        internal Category Trouver(ElementId id) =>
            Racines.Values.SelectMany(c => new[] { c }.Concat(c.SubCategories.Carte.Values)).FirstOrDefault(c => c.Id == id);
    }

    public partial class Category
    {
        internal Category() { }
        internal Document Doc;
        internal Category Mere;
        internal readonly Dictionary<GraphicsStyleType, int> Poids = new();
        internal readonly Dictionary<GraphicsStyleType, ElementId> Motifs = new();
        Color _couleur = new(0, 0, 0);

        public ElementId Id { get; internal set; }
        internal string Name { get; set; }
        public BuiltInCategory BuiltInCategory { get; internal set; } = BuiltInCategory.INVALID;
        public bool AllowsBoundParameters { get; internal set; }
        public CategoryNameMap SubCategories { get; } = new();
        public Color LineColor { get => _couleur; set => _couleur = value ?? throw new ArgumentNullException(nameof(value)); }
        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) => Poids[graphicsStyleType] = lineWeight;
        public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType) => Motifs[graphicsStyleType] = linePatternId;

        // Le style graphique de la catégorie, un élément du document créé au besoin.
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) =>
            Doc.Tous.OfType<GraphicsStyle>().FirstOrDefault(g => g.Cat == this && g.Genre == graphicsStyleType)
            ?? Doc.Ajouter(new GraphicsStyle { Cat = this, Genre = graphicsStyleType, NomBrut = Name });
    }

    public partial class CategoryNameMap
    {
        internal CategoryNameMap() { }
        internal readonly Dictionary<string, Category> Carte = new();
        public bool Contains(string key) => key != null && Carte.ContainsKey(key);
        public Category this[string key] => key != null && Carte.TryGetValue(key, out var c) ? c : null;
    }

    public partial class CategorySet
    {
        internal readonly List<Category> Liste = new();
        public CategorySet() { }
        public bool Insert(Category category)
        {
            if (category == null || Contains(category)) return false;
            Liste.Add(category);
            return true;
        }
        public bool Contains(Category category) => category != null && Liste.Any(c => c.Id == category.Id);
        internal CategorySet Copie() { var s = new CategorySet(); s.Liste.AddRange(Liste); return s; }
    }

    public partial class Transaction : IDisposable
    {
        readonly Document _doc;
        TransactionStatus _etat = TransactionStatus.Uninitialized;
        /// <summary>
        /// The transaction name is neither checked nor kept in this stub, while Revit shows it as
        /// the entry in the undo list.
        /// </summary>
        public Transaction(Document document, string name) { _doc = document ?? throw new ArgumentNullException(nameof(document)); }

        public TransactionStatus Start()
        {
            if (_etat != TransactionStatus.Uninitialized) throw new InvalidOperationException("The transaction has already been started.");
            if (_doc.Journal != null) throw new InvalidOperationException("Another transaction is open in the document.");
            _doc.Journal = new List<Action>();
            return _etat = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_etat != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            // Commit always succeeds here and runs no regeneration or failure processing, unlike
            // Revit, where a commit can end with a status other than Committed.
            _doc.Journal = null;
            return _etat = TransactionStatus.Committed;
        }

        // Défait ce qui a été ajouté (et supprimé) depuis Start.
        public TransactionStatus RollBack()
        {
            if (_etat != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            var journal = _doc.Journal;
            _doc.Journal = null;
            for (int i = journal.Count - 1; i >= 0; i--) journal[i]();
            return _etat = TransactionStatus.RolledBack;
        }

        public bool HasStarted() => _etat == TransactionStatus.Started;
        public void Dispose() { if (_etat == TransactionStatus.Started) RollBack(); }
    }

    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document _doc;
        readonly ElementId _vue;
        readonly List<Func<Element, bool>> _filtres = new();

        public FilteredElementCollector(Document document) { _doc = document ?? throw new ArgumentNullException(nameof(document)); }
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            if (document.GetElement(viewId) is not View) throw new ArgumentException("viewId is not a view of the document.");
            _vue = viewId;
        }

        public FilteredElementCollector OfClass(Type type) { _filtres.Add(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { _filtres.Add(e => e.Category != null && e.Category.BuiltInCategory == category); return this; }
        public Element FirstElement() => this.FirstOrDefault();

        /// <summary>
        /// When no filter was added, this stub lists every element of the document, unlike Revit,
        /// which throws when an unfiltered collector is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            _doc.Tous.Where(e => (_vue == null || e.OwnerViewId == _vue) && _filtres.All(f => f(e))).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DWGExportOptions
    {
        public DWGExportOptions() { }
        public bool MergedViews { get; set; }
    }

    public partial class PDFExportOptions
    {
        public PDFExportOptions() { }
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public PageOrientationType PaperOrientation { get; set; }
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document : ItemFactoryBase
    {
        internal Document(DB.Document doc) : base(doc) { }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            VerifierVue(view);
            return _doc.Ajouter(new DetailCurve
            {
                Category = _doc.Settings.Categories[BuiltInCategory.OST_Lines], OwnerViewId = view.Id,
                Courbe = geometryCurve ?? throw new ArgumentNullException(nameof(geometryCurve)),
            });
        }

        // Un groupe de détail quand tous les membres sont d'une même vue, sinon un groupe de modèle.
        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            var membres = (elementIds ?? throw new ArgumentNullException(nameof(elementIds)))
                .Select(id => _doc.GetElement(id) ?? throw new ArgumentException("An element does not exist in the document.")).ToList();
            if (membres.Count == 0) throw new ArgumentException("A group needs elements.");
            if (membres.Any(m => m.GroupeId != ElementId.InvalidElementId)) throw new ArgumentException("An element is already in a group.");
            var vues = membres.Select(m => m.OwnerViewId).Distinct().ToList();
            bool detail = vues.Count == 1 && vues[0] != ElementId.InvalidElementId;
            var cat = _doc.Settings.Categories[detail ? BuiltInCategory.OST_IOSDetailGroups : BuiltInCategory.OST_IOSModelGroups];
            var type = new GroupType { Category = cat, NomFamille = detail ? "Detail Group" : "Model Group" };
            type.NomBrut = Noms.Suivant(_doc.Tous.OfType<GroupType>().Where(t => t.Category == cat).Select(t => t.Name), "Group ");
            _doc.Ajouter(type);
            var g = _doc.Ajouter(new Group { Category = cat, TypeId = type.Id, OwnerViewId = detail ? vues[0] : ElementId.InvalidElementId });
            foreach (var m in membres) { m.GroupeId = g.Id; g.Membres.Add(m.Id); _doc.Noter(() => m.GroupeId = ElementId.InvalidElementId); }
            return g;
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            var refs = Dimension.Verifier(_doc, view, references?.Liste);
            var type = _doc.Tous.OfType<DimensionType>().First(t => t.StyleType == DimensionStyleType.Linear);
            return _doc.Ajouter(new Dimension
            {
                Category = _doc.Settings.Categories[BuiltInCategory.OST_Dimensions], OwnerViewId = view.Id,
                Ligne = line ?? throw new ArgumentNullException(nameof(line)), Refs = refs, Style = DimensionStyleType.Linear, TypeId = type.Id,
            });
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, View specView)
        {
            VerifierVue(specView);
            if (symbol == null || _doc.GetElement(symbol.Id) != symbol) throw new ArgumentException("The symbol is not in the document.");
            if (!symbol.IsActive) throw new ArgumentException("The symbol is not active.");
            return _doc.Ajouter(new FamilyInstance
            {
                Category = symbol.Category, TypeId = symbol.Id, OwnerViewId = specView.Id,
                Position = location ?? throw new ArgumentNullException(nameof(location)),
            });
        }

        void VerifierVue(View vue)
        {
            if (vue == null || _doc.GetElement(vue.Id) != vue) throw new ArgumentException("The view is not in the document.");
        }
    }
}
