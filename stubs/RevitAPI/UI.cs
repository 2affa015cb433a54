// Stand-in for Revit's Autodesk.Revit.UI (RevitAPIUI.dll): documents, selection, the ribbon kept in
// memory, TaskDialog on standard output, and external events run on one stand-in "Revit" thread.
using System.Collections.Concurrent;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Revit's UI layer is kept in memory here: the ribbon only records tabs, panels and buttons.
    /// Each new UIApplication becomes the one that every external event handler receives, so
    /// handlers get null until one has been constructed.
    /// </summary>
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        internal static UIApplication Current;

        public UIApplication(ApplicationServices.Application application)
        {
            Application = application;
            Current = this;
        }

        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        /// <summary>
        /// This is always IntPtr.Zero here, whereas Revit returns the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public UIDocument OpenAndActivateDocument(string fileName) =>
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
        /// <summary>
        /// Nothing happens here; in Revit this redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    public class ExternalEvent
    {
        private static readonly BlockingCollection<ExternalEvent> Queue = new BlockingCollection<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private int _pending;

        static ExternalEvent()
        {
            // Handlers run one at a time, in raise order, on this background thread rather than on
            // Revit's main thread while Revit is idle.
            new Thread(() =>
            {
                foreach (var ev in Queue.GetConsumingEnumerable())
                {
                    Interlocked.Exchange(ref ev._pending, 0);
                    try { ev._handler.Execute(UIApplication.Current); }
                    catch (Exception ex) { Console.Error.WriteLine("External event " + ev._handler.GetName() + " failed: " + ex.Message); }
                }
            }) { IsBackground = true, Name = "Revit" }.Start();
        }

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            if (Interlocked.Exchange(ref _pending, 1) == 1) return ExternalEventRequest.Pending;
            Queue.Add(this);
            return ExternalEventRequest.Accepted;
        }

    }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            // One line is written to standard output and the call returns at once, where Revit
            // would show a modal dialog.
            Console.WriteLine("[" + title + "] " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }

    public enum TaskDialogResult { None, Ok, Cancel, Close }

    public class UIControlledApplication
    {
        private readonly List<string> _tabs = new List<string>();
        private readonly Dictionary<string, List<RibbonPanel>> _panels = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication(ApplicationServices.ControlledApplication controlledApplication)
        {
            ControlledApplication = controlledApplication;
        }

        public ApplicationServices.ControlledApplication ControlledApplication { get; }

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.Contains(tabName)) throw new ArgumentException("A tab with this name already exists.");
            _tabs.Add(tabName);
            _panels[tabName] = new List<RibbonPanel>();
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            _panels.TryGetValue(tabName, out var list) ? list.ToList() : throw new ArgumentException("No tab named " + tabName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            // A duplicate panel name in a tab is accepted here, while Revit throws
            // ArgumentException for a panel name that already exists.
            var panel = new RibbonPanel(panelName);
            (_panels.TryGetValue(tabName, out var list) ? list : throw new ArgumentException("No tab named " + tabName)).Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public IList<RibbonItem> GetItems() => _items.ToList();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var data = (PushButtonData)itemData;
            var item = new PushButton
            {
                Name = data.Name, ItemText = data.Text, ToolTip = data.ToolTip, LongDescription = data.LongDescription,
                AssemblyName = data.AssemblyName, ClassName = data.ClassName, LargeImage = data.LargeImage, Image = data.Image,
            };
            _items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        public string Name { get; protected set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }

    public class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();
    }
}
