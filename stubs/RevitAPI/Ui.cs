// Stand-in for the Revit API (RevitAPIUI.dll, here in the one RevitAPI assembly): UI application, documents, selection,
// ribbon, commands, external events, task dialogs; plus the Attributes and Exceptions namespaces.
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode is ignored and not kept, unlike Revit, where the attribute stores it in its
        /// Mode property.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class OperationCanceledException : System.Exception
    {
        internal OperationCanceledException() : base("The user cancelled the operation.") { }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document document, View currentActiveView) { Document = document; CurrentActiveView = currentActiveView; }
        public Document Document { get; }
        public View CurrentActiveView { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element = 1 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public partial class Selection
    {
        internal Selection() { }

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(); // rien n'est sélectionné

        // Stand-in only: the user cancels every pick.
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException();
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.UI.Selection;

    public enum Result { Succeeded = 0, Cancelled = 1 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Yes = 6, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003 }
    [Flags] public enum TaskDialogCommonButtons { Ok = 1, Yes = 2, No = 4, Cancel = 8 }
    public enum ExternalEventRequest { Accepted = 0, Pending = 1 }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalApplication { Result OnStartup(UIControlledApplication application); Result OnShutdown(UIControlledApplication application); }
    public interface IExternalCommandAvailability { bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories); }
    public interface IExternalEventHandler { void Execute(UIApplication app); string GetName(); }

    public partial class UIApplication
    {
        public UIApplication(Application application) { Application = application ?? throw new ArgumentNullException(nameof(application)); }
        public Application Application { get; }
        public UIDocument ActiveUIDocument => Application.Actif is { } d ? new UIDocument(d) : null;
        /// <summary>
        /// This stub always gives a zero handle, unlike Revit, which gives the handle of its main
        /// window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    // L'état d'interface d'un document (vue active, sélection) est partagé par ses UIDocument.
    public partial class UIDocument
    {
        sealed partial class Etat { internal View Vue; internal Selection.Selection Sel; }
        static readonly ConditionalWeakTable<Document, Etat> Etats = new();
        readonly Etat _etat;

        public UIDocument(Document document)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            _etat = Etats.GetValue(document, d => new Etat { Sel = new Selection.Selection() });
        }
        public Document Document { get; }
        public Selection.Selection Selection => _etat.Sel;

        // Activer une vue déclenche ViewActivated chez les applications de la session.
        public View ActiveView
        {
            get => _etat.Vue;
            set
            {
                if (value == null || Document.GetElement(value.Id) != value || value.IsTemplate) throw new ArgumentException("The view cannot be activated.");
                _etat.Vue = value;
                UIControlledApplication.Signaler(Document, value);
            }
        }
    }

    public partial class ExternalCommandData
    {
        // Stand-in only: what the host hands to a command.
        public ExternalCommandData(UIApplication application) { Application = application ?? throw new ArgumentNullException(nameof(application)); }
        public UIApplication Application { get; }
    }

    public partial class UIControlledApplication
    {
        static readonly ConditionalWeakTable<Application, List<UIControlledApplication>> Abonnes = new();
        readonly Application _app;
        readonly Dictionary<string, List<RibbonPanel>> _onglets = new();

        // Stand-in only: the host's start-up object for a session (a new one when none is given).
        public UIControlledApplication(Application application = null)
        {
            _app = application ?? new Application();
            var l = Abonnes.GetValue(_app, _ => new());
            lock (l) l.Add(this);
        }

        public AddInId ActiveAddInId { get; } = new(Guid.NewGuid());
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName) || _onglets.ContainsKey(tabName)) throw new ArgumentException($"The tab \"{tabName}\" cannot be created.");
            _onglets[tabName] = new();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (tabName == null || !_onglets.TryGetValue(tabName, out var panneaux)) throw new ArgumentException($"No tab \"{tabName}\".");
            if (panneaux.Any(p => p.Nom == panelName)) throw new ArgumentException($"The panel \"{panelName}\" already exists.");
            var p = new RibbonPanel { Nom = panelName };
            panneaux.Add(p);
            return p;
        }

        internal static void Signaler(Document doc, View vue)
        {
            if (!Abonnes.TryGetValue(doc.Application, out var l)) return;
            List<UIControlledApplication> copie;
            lock (l) copie = l.ToList();
            foreach (var a in copie) a.ViewActivated?.Invoke(new UIApplication(doc.Application), new ViewActivatedEventArgs(doc, vue));
        }
    }

    public partial class RibbonPanel
    {
        internal RibbonPanel() { }
        internal string Nom;
        internal readonly List<RibbonItem> Elements = new();
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData is not PushButtonData b) throw new ArgumentException("Only push buttons in the stand-in.");
            var item = new PushButton { Donnees = b, ItemText = b.Texte };
            Elements.Add(item);
            return item;
        }
    }

    public abstract partial class RibbonItemData
    {
        internal RibbonItemData() { }
        internal string Nom, Texte;
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        internal ButtonData() { }
        internal string Assemblage, Classe;
        public object Image { get; set; }      // ImageSource dans Revit : pas de WPF ici
        public object LargeImage { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) { Nom = name; Texte = text; Assemblage = assemblyName; Classe = className; }
        public string AvailabilityClassName { get; set; }
    }

    public abstract partial class RibbonItem
    {
        internal RibbonItem() { }
        public string ItemText { get; set; }
    }

    public partial class PushButton : RibbonItem
    {
        internal PushButton() { }
        internal PushButtonData Donnees;
    }

    public partial class ExternalEvent
    {
        bool _enAttente;
        ExternalEvent() { }

        /// <summary>
        /// This stub does not store the handler, so its Execute never runs. Nothing clears the
        /// pending flag, so only the first Raise is Accepted and every later one gives Pending. In
        /// Revit, the host calls the handler's Execute, and the event can then be raised again.
        /// </summary>
        public static ExternalEvent Create(IExternalEventHandler handler) => handler != null ? new() : throw new ArgumentNullException(nameof(handler));

        // La demande attend que l'hôte l'exécute.
        public ExternalEventRequest Raise()
        {
            lock (this)
            {
                if (_enAttente) return ExternalEventRequest.Pending;
                _enAttente = true;
                return ExternalEventRequest.Accepted;
            }
        }
    }

    public partial class TaskDialog
    {
        // Stand-in only: every dialog shown, and the answers the user will give, in order.
        public static readonly List<TaskDialog> Shown = new();
        public static readonly Queue<TaskDialogResult> Answers = new();

        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        public List<(TaskDialogCommandLinkId Id, string Text, string Detail)> CommandLinks { get; } = new();

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => AddCommandLink(id, mainContent, null);
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) => CommandLinks.Add((id, mainContent, supportingContent));

        public TaskDialogResult Show()
        {
            lock (Shown)
            {
                Shown.Add(this);
                if (Answers.TryDequeue(out var r)) return r;
                return DefaultButton != TaskDialogResult.None ? DefaultButton : TaskDialogResult.Cancel;
            }
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            lock (Shown) Shown.Add(new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = TaskDialogCommonButtons.Ok });
            return TaskDialogResult.Ok;
        }
    }
}
