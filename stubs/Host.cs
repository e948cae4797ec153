// Stand-in for the torneTec EIF configuration tool, the host that loads the plug-in, which
// cannot be had: its object registry and host objects (GUI configuration with access, filters and
// main form; the extended tree view helper; the application root with progress messages), its
// tab control, locations, filter definitions, occurrence flags and online help.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Helpers.Helpers;
using torneTec.Common.Foundation.BasicDataStructures.SimpleInterpreter;
using torneTec.EIF.Dataobject.Definitions.SWModule;
using torneTec.EIF.GUI.Definitions;
using torneTec.EIF.GUI.Definitions.Interfaces;
using torneTec.EIF.Messages.Definitions;
using torneTec.EIF.Messages.Definitions.Interfaces;

namespace torneTec.EIF
{
    /// <summary>
    /// An object of the host, found by name in the host's registry.
    /// </summary>
    public class Object
    {
        private static readonly Dictionary<string, Object> Registry = new Dictionary<string, Object>();

        public static void Register(string name, Object instance)
        {
            Registry[name] = instance;
        }

        public static T CreateObject<T>(string name) where T : Object
        {
            Object instance;
            if (!Registry.TryGetValue(name, out instance))
            {
                throw new KeyNotFoundException("No host object '" + name + "' is registered");
            }
            return (T)instance;
        }

        public static I GetInterface<I>(Object o) where I : class
        {
            return o as I;
        }
    }

    /// <summary>
    /// Named values handed to the data server with a relation accessor.
    /// </summary>
    public class Container
    {
        private readonly Dictionary<object, object> values = new Dictionary<object, object>();
        private readonly string name;
        private readonly string description;

        public Container(string name, string description)
        {
            this.name = name;
            this.description = description;
        }

        public object this[object key]
        {
            get
            {
                object value;
                return this.values.TryGetValue(key, out value) ? value : null;
            }
        }

        public void Add(Type type, object value)
        {
            this.values[type] = value;
        }

        public void Add(string key, object value)
        {
            this.values[key] = value;
        }

        public Container Clone()
        {
            Container clone = new Container(this.name, this.description);
            foreach (KeyValuePair<object, object> pair in this.values)
            {
                clone.values[pair.Key] = pair.Value;
            }
            return clone;
        }
    }

    /// <summary>
    /// "torneTec.EIF.GuiConfiguration": access to the data, the filters and the main form.
    /// </summary>
    public class GuiConfiguration : Object, IFGUILibrary
    {
        private readonly Access access;
        private readonly Form mainForm;
        private readonly Dictionary<object, object> filters = new Dictionary<object, object>();

        public GuiConfiguration(Access access, Form mainForm)
        {
            this.access = access;
            this.mainForm = mainForm;
        }

        public object GetKernelAccess()
        {
            return this.access;
        }

        public object GetManagementAccess()
        {
            return this.access;
        }

        public object GetMainForm()
        {
            return this.mainForm;
        }

        /// <summary>Adds the filters; the flags of those on by default are hidden from then on.</summary>
        public void SetFilters(Dictionary<object, object> filterList)
        {
            foreach (KeyValuePair<object, object> pair in filterList)
            {
                this.filters[pair.Key] = pair.Value;
            }
            this.access.HiddenFlags = this.filters.Values.OfType<FilterObj>()
                .Where(f => f.DefaultView != FilterOptions.None)
                .Aggregate(0u, (hidden, f) => hidden | (uint)f.Flag);
        }
    }

    /// <summary>
    /// "torneTec.EIF.ExtendedTreeViewHelper": creates the tree of a view with its interpreter.
    /// </summary>
    public class ExtendedTreeViewHelper : Object, IFGUIExtendedTreeCreateControl
    {
        public Control Create(string viewName, string dynEnv, List<string> viewFiles, Func<object, string> groupKeyBuilder,
                              int expandedLevel, out object interpreter, int width)
        {
            IFGUILibrary library = GetInterface<IFGUILibrary>(CreateObject<Object>("torneTec.EIF.GuiConfiguration"));
            Access access = (Access)library.GetManagementAccess();
            SimpleInterpreter sI = new SimpleInterpreter();
            new HostCommands(dynEnv, sI, access).Register();

            List<XmlElement> views = new List<XmlElement>();
            foreach (string file in viewFiles)
            {
                XmlDocument document = new XmlDocument();
                document.Load(file);
                views.Add(document.DocumentElement);
            }
            torneTec.Common.TreeView.TreeView<IObjectBase> tree =
                new torneTec.Common.TreeView.TreeView<IObjectBase>(access, sI, views, groupKeyBuilder, expandedLevel);
            tree.Name = viewName;
            tree.Width = width;
            interpreter = sI;
            return tree;
        }
    }

    /// <summary>
    /// "torneTec.EIF.ApplRoot": messages and progress messages, written to the console.
    /// </summary>
    public class ApplRoot : Object, IFMessages, IFMessagesProgress
    {
        private readonly Dictionary<int, string> progress = new Dictionary<int, string>();
        private int lastHandle;

        public int GetProgressHandle(string name, int steps)
        {
            this.progress.Add(++this.lastHandle, name);
            return this.lastHandle;
        }

        public void AddMessage(int handle, int level, string name, string format, params object[] args)
        {
            Console.WriteLine(this.progress[handle] + " " + string.Format(format, args));
        }

        public void ReleaseProgressHandle(int handle)
        {
            this.progress.Remove(handle);
        }
    }
}

namespace torneTec.EIF.GUI.Base
{
    /// <summary>
    /// The host's tab control: pages, the visible page and a title label above them.
    /// </summary>
    public class CustomTabCtrl : UserControl
    {
        private readonly TabControl tabs = new TabControl();

        public CustomTabCtrl()
        {
            this.LabelControlName = new Label();
            this.LabelControlName.Dock = DockStyle.Top;
            this.LabelControlName.Height = 22;
            this.LabelControlName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.tabs.Dock = DockStyle.Fill;
            this.tabs.SelectedIndexChanged += (sender, e) => this.ShowTitle();
            this.Controls.Add(this.tabs);
            this.Controls.Add(this.LabelControlName);
        }

        public Label LabelControlName { get; private set; }

        /// <summary>The title of the visible page, as the label shows it without additions.</summary>
        public string lableOrig { get; private set; }

        public void AddPage(Control page, string title)
        {
            TabPage tabPage = new TabPage(title);
            page.Dock = DockStyle.Fill;
            tabPage.Controls.Add(page);
            this.tabs.TabPages.Add(tabPage);
            this.tabs.SelectedTab = tabPage;
            this.ShowTitle();
        }

        public Control GetVisiblePage()
        {
            TabPage page = this.tabs.SelectedTab;
            return page == null || page.Controls.Count == 0 ? null : page.Controls[0];
        }

        private void ShowTitle()
        {
            this.lableOrig = this.tabs.SelectedTab == null ? "" : this.tabs.SelectedTab.Text;
            this.LabelControlName.Text = this.lableOrig;
        }
    }
}

namespace torneTec.EIF.GUI.Definitions
{
    /// <summary>
    /// A file of the tool; a relative path is taken from the program's folder.
    /// </summary>
    public class Location
    {
        private readonly string path;

        public Location(string path)
        {
            this.path = path;
        }

        public string GetLocation()
        {
            return this.path;
        }

        public string GetFilePathAndName()
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, this.path));
        }

        public StreamReader OpenStream(FileMode mode)
        {
            return new StreamReader(new FileStream(this.GetFilePathAndName(), mode, FileAccess.Read));
        }
    }

    /// <summary>
    /// The views that a filter is on in by default, or may be switched on in.
    /// </summary>
    public enum FilterOptions
    {
        None,
        ConfigurationView,
        LibraryView,
        Both
    }

    /// <summary>
    /// A filter that hides the occurrences whose flags carry its flag.
    /// </summary>
    public class FilterObj
    {
        public FilterObj(Occurrence.Flags flag, string displayName, FilterOptions defaultView, FilterOptions allowedViews)
        {
            this.Flag = flag;
            this.DisplayName = displayName;
            this.DefaultView = defaultView;
            this.AllowedViews = allowedViews;
        }

        public Occurrence.Flags Flag { get; private set; }

        public string DisplayName { get; private set; }

        public FilterOptions DefaultView { get; private set; }

        public FilterOptions AllowedViews { get; private set; }
    }
}

namespace torneTec.EIF.GUI.Definitions.Interfaces
{
    public interface IFGUILibrary
    {
        object GetKernelAccess();

        object GetManagementAccess();

        void SetFilters(Dictionary<object, object> filters);

        object GetMainForm();
    }

    public interface IFGUIExtendedTreeCreateControl
    {
        Control Create(string viewName, string dynEnv, List<string> viewFiles, Func<object, string> groupKeyBuilder,
                       int expandedLevel, out object interpreter, int width);
    }

    /// <summary>A plug-in that reads its control configuration.</summary>
    public interface IFConfigurationImporter
    {
        void ImportConfig(List<Location> locations);
    }

    /// <summary>A plug-in that gives the host a control to show.</summary>
    public interface IFGUILibraryLoadControl
    {
        string GetPosition();

        Control Load(Control parent, out string viewName);
    }

    /// <summary>A tree view plug-in with a search buffer.</summary>
    public interface IFGUITreeViewSearch
    {
        void ClearSearchBuffer();
    }
}

namespace torneTec.EIF.Messages.Definitions
{
    /// <summary>The host's messages.</summary>
    public interface IFMessages
    {
    }
}

namespace torneTec.EIF.Messages.Definitions.Interfaces
{
    /// <summary>The host's progress messages.</summary>
    public interface IFMessagesProgress
    {
        int GetProgressHandle(string name, int steps);

        void AddMessage(int handle, int level, string name, string format, params object[] args);

        void ReleaseProgressHandle(int handle);
    }
}

namespace torneTec.EIF.Dataobject.Definitions.SWModule
{
    public static class Occurrence
    {
        /// <summary>Flags of occurrences and symbols.</summary>
        [Flags]
        public enum Flags : uint
        {
            Inactive = 0x01,
            Generated = 0x02,
            Service = 0x04,
            Measurement = 0x08,
            Internal = 0x10
        }
    }
}

namespace torneTec.EIF.Tools
{
    public static class OnlineHelp
    {
        /// <summary>Shows the help topic with the id.</summary>
        public static void OpenHelpID(IWin32Window owner, string helpId)
        {
            MessageBox.Show(owner, "Help topic " + helpId, "Online Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
