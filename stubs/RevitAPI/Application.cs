// Stand-in for the Revit API (RevitAPI.dll): the application (session), its creation factory, and updaters.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        internal const double Tolerance = 0.0025602645572916664; // ShortCurveTolerance de Revit, en pieds
        readonly Dictionary<string, DefinitionFile> _fichiers = new(StringComparer.OrdinalIgnoreCase);
        int _nouveaux;
        internal Document Actif; // le document actif de la session

        // Stand-in only: a session with no document open (the host's).
        public Application() { }
        public double ShortCurveTolerance => Tolerance;
        public string SharedParametersFilename { get; set; } = "";
        public Autodesk.Revit.Creation.Application Create { get; } = new();
        /// <summary>
        /// This stub always gives false here and an empty LoginUserId, whereas Revit reports
        /// whether a user is signed in and which one.
        /// </summary>
        public static bool IsLoggedIn => false;
        public string LoginUserId => "";

        // Nouveau projet, qui devient le document actif.
        public Document NewProjectDocument(UnitSystem unitSystem) => new("Projet" + ++_nouveaux, this);

        // Le fichier nommé par SharedParametersFilename, s'il existe ; son contenu est gardé en mémoire pour la session.
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)) return null;
            var nom = Path.GetFullPath(SharedParametersFilename);
            // This stub never reads the file: a path opened for the first time gives an empty
            // DefinitionFile, unlike Revit, which loads the groups and definitions written in it.
            return _fichiers.TryGetValue(nom, out var f) ? f : _fichiers[nom] = new DefinitionFile();
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Application
    {
        internal Application() { }
        public CategorySet NewCategorySet() => new();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new(categorySet);
    }
}

namespace Autodesk.Revit.DB
{
    public interface IUpdater
    {
        void Execute(UpdaterData data);
        string GetAdditionalInformation();
        ChangePriority GetChangePriority();
        UpdaterId GetUpdaterId();
        string GetUpdaterName();
    }

    public partial class AddInId : IEquatable<AddInId>
    {
        readonly Guid _guid;
        public AddInId(Guid val) { _guid = val; }
        public bool Equals(AddInId other) => other is not null && other._guid == _guid;
        public override bool Equals(object obj) => Equals(obj as AddInId);
        public override int GetHashCode() => _guid.GetHashCode();
    }

    public partial class UpdaterId : IEquatable<UpdaterId>
    {
        readonly AddInId _addin;
        readonly Guid _guid;
        public UpdaterId(AddInId id, Guid uid) { _addin = id ?? throw new ArgumentNullException(nameof(id)); _guid = uid; }
        public bool Equals(UpdaterId other) => other is not null && other._guid == _guid && other._addin.Equals(_addin);
        public override bool Equals(object obj) => Equals(obj as UpdaterId);
        public override int GetHashCode() => _guid.GetHashCode();
    }

    public partial class UpdaterData
    {
        readonly Document _doc;
        readonly List<ElementId> _ajoutes;
        // Stand-in only: what the host hands to an updater.
        public UpdaterData(Document document, ICollection<ElementId> addedElementIds) { _doc = document; _ajoutes = addedElementIds?.ToList() ?? new(); }
        public Document GetDocument() => _doc;
        public ICollection<ElementId> GetAddedElementIds() => _ajoutes.ToList();
    }

    public abstract partial class ElementFilter
    {
        internal ElementFilter() { }
    }

    public partial class ElementClassFilter : ElementFilter
    {
        internal readonly Type Classe;
        public ElementClassFilter(Type type) { Classe = type ?? throw new ArgumentNullException(nameof(type)); }
    }

    public partial class ChangeType
    {
        internal ChangeType() { }
        internal static readonly ChangeType Ajout = new();
    }

    // Registre des updaters de la session (le stand-in ne les déclenche pas).
    public static partial class UpdaterRegistry
    {
        static readonly Dictionary<UpdaterId, (IUpdater Updater, List<(ElementFilter, ChangeType)> Declencheurs)> Registre = new();

        /// <summary>
        /// This stub does not use isOptional, which Revit keeps for the registered updater.
        /// </summary>
        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            lock (Registre)
            {
                var id = updater.GetUpdaterId();
                if (Registre.ContainsKey(id)) throw new InvalidOperationException("The updater is already registered.");
                Registre[id] = (updater, new());
            }
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            lock (Registre)
            {
                if (!Registre.TryGetValue(id, out var u)) throw new ArgumentException("The updater is not registered.");
                u.Declencheurs.Add((filter ?? throw new ArgumentNullException(nameof(filter)), change ?? throw new ArgumentNullException(nameof(change))));
            }
        }
    }
}
