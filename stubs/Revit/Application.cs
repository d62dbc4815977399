// Stand-in for the Revit host API (Autodesk.Revit.ApplicationServices, .DB.Events, .UI, .UI.Events,
// .Attributes): the application with its open documents and document events, the ribbon that an
// add-in builds at start-up, external commands and events and the task dialog. The host example
// drives it: it opens documents, runs an add-in's OnStartup, clicks ribbon buttons and raises Idling.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public DocumentSet Documents { get; } = new DocumentSet();
        public DB.Creation.Application Create { get; } = new DB.Creation.Application();
        public string VersionNumber => "2021";

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentCreatingEventArgs> DocumentCreating;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;

        /// <summary>
        /// Opens a project as the host does: the document and then, linked, every document its links
        /// show, between the opening and opened events.
        /// </summary>
        public void OpenDocument(Document document)
        {
            Raise(DocumentOpening, new DocumentOpeningEventArgs());
            Documents.m_Documents.Add(document);
            foreach (RevitLinkInstance link in new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)))
            {
                link.GetLinkDocument().IsLinked = true;
                if (!Documents.m_Documents.Contains(link.GetLinkDocument()))
                {
                    Documents.m_Documents.Add(link.GetLinkDocument());
                }
            }
            Raise(DocumentOpened, new DocumentOpenedEventArgs(document));
        }

        /// <summary>
        /// Closes a project as the host does, between the closing and closed events: the document and
        /// the linked documents no other open project shows. A handler may cancel the close.
        /// </summary>
        public bool CloseDocument(Document document)
        {
            DocumentClosingEventArgs closing = new DocumentClosingEventArgs { Document = document };
            Raise(DocumentClosing, closing);
            if (closing.IsCancelled)
            {
                return false;
            }
            Documents.m_Documents.Remove(document);
            Func<Document, IEnumerable<Document>> links = d => new FilteredElementCollector(d).OfClass(typeof(RevitLinkInstance)).Select(l => ((RevitLinkInstance)l).GetLinkDocument());
            foreach (Document link in links(document).ToList())
            {
                if (!Documents.Where(d => !d.IsLinked).SelectMany(links).Contains(link))
                {
                    Documents.m_Documents.Remove(link);
                }
            }
            Raise(DocumentClosed, new DocumentClosedEventArgs());
            return true;
        }

        public void RaiseDocumentChanged(DocumentChangedEventArgs args)
        {
            Raise(DocumentChanged, args);
        }

        /// <summary>
        /// An exception in an add-in's handler is reported and does not stop the host, as the host does.
        /// </summary>
        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler == null)
            {
                return;
            }
            foreach (EventHandler<T> h in handler.GetInvocationList())
            {
                try
                {
                    h(this, args);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("host: an add-in's " + typeof(T).Name.Replace("EventArgs", "") + " handler failed: " + ex.Message);
                }
            }
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentClosingEventArgs : EventArgs
    {
        public Document Document { get; set; }
        public bool IsCancelled { get; private set; }
        public void Cancel() { IsCancelled = true; }
    }
    public class DocumentClosedEventArgs : EventArgs { }
    public class DocumentOpeningEventArgs : EventArgs { }
    public class DocumentOpenedEventArgs : EventArgs
    {
        public DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
    public class DocumentCreatingEventArgs : EventArgs { }
    public class DocumentCreatedEventArgs : EventArgs
    {
        public DocumentCreatedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document m_pDocument;
        private readonly ICollection<ElementId> m_Added, m_Deleted, m_Modified;
        public DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> deleted, ICollection<ElementId> modified)
        {
            m_pDocument = document; m_Added = added; m_Deleted = deleted; m_Modified = modified;
        }
        public Document GetDocument() => m_pDocument;
        public ICollection<ElementId> GetAddedElementIds() => m_Added;
        public ICollection<ElementId> GetDeletedElementIds() => m_Deleted;
        public ICollection<ElementId> GetModifiedElementIds() => m_Modified;
    }
    public class DocumentSavingAsEventArgs : EventArgs { }
    public class DocumentSavedAsEventArgs : EventArgs { }
    public class DocumentSavingEventArgs : EventArgs { }
    public class DocumentSavedEventArgs : EventArgs { }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }
    public enum RegenerationOption { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    /// <summary>
    /// A call back into the add-in in the host's API context: Raise marks the event, and the host runs
    /// the handler of each raised event the next time it idles, after the Idling handlers.
    /// </summary>
    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> m_Raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler m_pHandler;
        private ExternalEvent(IExternalEventHandler handler) { m_pHandler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public ExternalEventRequest Raise()
        {
            if (m_Raised.Contains(this))
            {
                return ExternalEventRequest.Pending;
            }
            m_Raised.Add(this);
            return ExternalEventRequest.Accepted;
        }
        /// <summary>
        /// An exception in a handler is reported and does not stop the host, as the host does.
        /// </summary>
        internal static void RunRaised(UIApplication application)
        {
            List<ExternalEvent> raised = new List<ExternalEvent>(m_Raised);
            m_Raised.Clear();
            foreach (ExternalEvent e in raised)
            {
                try
                {
                    e.m_pHandler.Execute(application);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("host: the add-in's external event \"" + e.m_pHandler.GetName() + "\" failed: " + ex.Message);
                }
            }
        }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIDocument
    {
        private readonly ApplicationServices.Application m_pApp;
        public UIDocument(Document document, ApplicationServices.Application application) { Document = document; m_pApp = application; }
        public Document Document { get; }
        /// <summary>
        /// The points the host's user clicks when asked to place instances.
        /// </summary>
        public static Queue<XYZ> PlacementPoints { get; } = new Queue<XYZ>();
        /// <summary>
        /// Places one instance per queued point, each in its own change, then ends the way the user
        /// ends placement, with an OperationCanceledException.
        /// </summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol symbol)
        {
            while (PlacementPoints.Count > 0)
            {
                FamilyInstance instance = Document.Create.NewFamilyInstance(PlacementPoints.Dequeue(), symbol, null, null, DB.Structure.StructuralType.NonStructural);
                m_pApp.RaiseDocumentChanged(new DocumentChangedEventArgs(Document, new List<ElementId> { instance.Id }, new List<ElementId>(), new List<ElementId>()));
            }
            throw new OperationCanceledException("placement ended");
        }
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }
        public ApplicationServices.Application Application { get; }
        /// <summary>
        /// The first project opened that is not a link.
        /// </summary>
        public UIDocument ActiveUIDocument
        {
            get
            {
                Document document = Application.Documents.FirstOrDefault(d => !d.IsLinked);
                return document == null ? null : new UIDocument(document, Application);
            }
        }
    }

    /// <summary>
    /// What an add-in gets at start-up: the application's events and the ribbon.
    /// </summary>
    public class UIControlledApplication
    {
        private readonly UIApplication m_pUIApp;
        public UIControlledApplication(UIApplication application) { m_pUIApp = application; }
        public ApplicationServices.Application ControlledApplication => m_pUIApp.Application;
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
        public event EventHandler<IdlingEventArgs> Idling;
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            RibbonPanel panel = new RibbonPanel(panelName);
            Panels.Add(panel);
            return panel;
        }
        /// <summary>
        /// For the host: raises Idling once, then runs the external events raised so far; a handler
        /// sees the running application as its sender.
        /// </summary>
        public void RaiseIdling()
        {
            Idling?.Invoke(m_pUIApp, new IdlingEventArgs());
            ExternalEvent.RunRaised(m_pUIApp);
        }
    }

    public class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
        /// <summary>
        /// The host's image type does not load here, so any object is taken.
        /// </summary>
        public object LargeImage { get; set; }
    }

    public class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class RibbonButton : RibbonItem
    {
        internal RibbonButton(RibbonItemData data) : base(data) { }
        public object LargeImage { get; set; }
    }

    public class PushButton : RibbonButton
    {
        private readonly PushButtonData m_pData;
        internal PushButton(PushButtonData data) : base(data) { m_pData = data; LargeImage = data.LargeImage; }

        /// <summary>
        /// For the host: a click. It loads the command's assembly, asks the availability class if
        /// there is one (without one the command is unavailable while no document is open), makes
        /// a new command object and runs it, as the host does per click.
        /// </summary>
        public Result Click(UIApplication application)
        {
            Assembly assembly = Assembly.LoadFrom(m_pData.AssemblyName);
            if (!Enabled || (m_pData.AvailabilityClassName == null && application.ActiveUIDocument == null))
            {
                return Result.Cancelled;
            }
            if (m_pData.AvailabilityClassName != null)
            {
                IExternalCommandAvailability availability = (IExternalCommandAvailability)Activator.CreateInstance(assembly.GetType(m_pData.AvailabilityClassName, true));
                if (!availability.IsCommandAvailable(application, new CategorySet()))
                {
                    return Result.Cancelled;
                }
            }
            IExternalCommand command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(m_pData.ClassName, true));
            string message = "";
            return command.Execute(new ExternalCommandData(application), ref message, new ElementSet());
        }
    }

    public class PulldownButton : RibbonButton
    {
        internal PulldownButton(PulldownButtonData data) : base(data) { }
        public List<PushButton> Items { get; } = new List<PushButton>();
        public PushButton AddPushButton(PushButtonData data)
        {
            PushButton button = new PushButton(data);
            Items.Add(button);
            return button;
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
        public RibbonItem AddItem(RibbonItemData data)
        {
            RibbonItem item = data is PushButtonData ? (RibbonItem)new PushButton((PushButtonData)data) : new PulldownButton((PulldownButtonData)data);
            Items.Add(item);
            return item;
        }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    /// <summary>
    /// Prints the dialog and answers it with the next of Answers, which the host fills as its
    /// user; with none queued the user closes it.
    /// </summary>
    public class TaskDialog
    {
        public static Queue<TaskDialogResult> Answers { get; } = new Queue<TaskDialogResult>();
        private readonly string m_sTitle;
        private readonly List<string> m_Links = new List<string>();
        public TaskDialog(string title) { m_sTitle = title; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public void AddCommandLink(TaskDialogCommandLinkId id, string text) { m_Links.Add(text); }
        public TaskDialogResult Show()
        {
            Console.WriteLine("host: TaskDialog \"" + m_sTitle + "\": " + (MainContent ?? MainInstruction ?? "").Replace("\n", " ") + (m_Links.Count > 0 ? " [" + string.Join(" | ", m_Links) + "]" : ""));
            return Answers.Count > 0 ? Answers.Dequeue() : TaskDialogResult.Close;
        }
        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }
}
