/*
 * Loads the symbols of the software modules under the tree view's top nodes, filters them with a
 * wildcard prefix pattern the user types, and lists the matches in a virtual-mode grid with a
 * reference status for each. Showing the form starts a one-shot timer. Its handler moves to the UI
 * thread and launches a worker thread. The worker fills symbolsCache, then walks the visible
 * object graph and records occurrences by name per top node in cacheUsedSymbols, while a 300 ms
 * timer keeps re-running UpdateGridView until restartUpdate turns false. Key presses in the text
 * box or the grid edit searchString and restart a debounce timer that rebuilds the rows. Choosing
 * a referenced row sets DialogResult.OK and leaves the symbol name in searchString and its
 * occurrences in occurrences.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Timer = System.Timers.Timer;

using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.Common.Foundation.GraphAlgorithms;
using torneTec.Common.TreeView;
using torneTec.EIF.GUI.Definitions.Interfaces;
using torneTec.EIF.Tools;
using torneTec.EIF.GUI.TreeViewControl.Properties;

using TorneTec.Hbc.Data;


namespace torneTec.EIF.GUI.TreeViewControl
{
    public class BufferSearchDlg : Form
    {
        #region member variables

        /// <summary>
        /// Text of the single placeholder row that UpdateGridView adds when no symbol matches; its
        /// status is none, so choosing it does nothing.
        /// </summary>
        private const string noMatchFound = "No match found!";
        /// <summary>
        /// Current filter text, shared by the grid key handlers, the text box (through TextChanged)
        /// and UpdateGridView; after an OK result it holds the chosen symbol name instead.
        /// </summary>
        public string searchString;
        /// <summary>
        /// Result list, set only when a referenced row is chosen; it holds every cached occurrence
        /// of that name across the top nodes.
        /// </summary>
        public List<IObjectBase> occurrences;
        /// <summary>
        /// Null counts as case-insensitive everywhere: in the regex, in the sorter and when typed
        /// or pasted text is uppercased.
        /// </summary>
        public bool? searchCaseSensitive;
        /// <summary>
        /// Debounce timer for typing; it runs on the UI thread, so its Tick handler may touch
        /// controls directly.
        /// </summary>
        private System.Windows.Forms.Timer timer;
        private Timer timerSymbolsUsed;
        private Timer timerGridViewUpdate;

        private Access access;
        private Access baseAccess;
        private Container handle;

        public TreeView<IObjectBase> tv;
        public IForest<object> tf;

        private IRelationAccessor relApplication;
        private IRelationAccessor relSWModule;
        private IRelationAccessor relAddressableInverse;
        private IRelationAccessor relSymbol;
        private IRelationAccessor relCfgEntToStatus;
        private IRelationAccessor relStatusToOrigCfgEnt;
        private IRelationAccessor relObjVisible;
        private IDataAccessor<string> datName;
        private IDataAccessor<bool> datIsAddOnCode;
        private IDataAccessor<uint> datFlags;

        /// <summary>
        /// Symbols collected by the worker thread; the list also serves as its own lock because the
        /// UI thread enumerates it during refreshes.
        /// </summary>
        private List<IObjectBase> symbolsCache;
        private delegate void SymbolsUsedTaskCallback();
        private delegate void GridViewUpdateTaskCallback();
        private delegate void UpdateGridViewCallback(bool noSubitem);

        private DoubleBufferedDataGridView dataGridViewSymbols;
        private DataGridViewTextBoxColumn colSymbolName;
        private DataGridViewImageColumn colSymbolStatus;
        private ToolTip toolTips;

        /// <summary>
        /// For each top-node object, maps a Name value to every visible object carrying that name;
        /// the worker fills it while the UI thread reads it for the status column.
        /// </summary>
        private Dictionary<IObjectBase, Dictionary<string, List<IObjectBase>>> cacheUsedSymbols;
        /// <summary>
        /// Row source for the virtual grid: row i of the grid shows element i. It is rebuilt by
        /// UpdateGridView and re-sorted in place by header clicks.
        /// </summary>
        private List<DataGridRowCellsValues> myVirtualListCache;
        private DataGridViewColumnSorter columnSorter;

        /// <summary>
        /// True while the worker is still loading. Escape, Cancel, Search, row selection and form
        /// closing all check it, and the 300 ms refresh timer keeps restarting only while it is
        /// set.
        /// </summary>
        private bool restartUpdate = true;
        /// <summary>
        /// Set in textBoxSearch_KeyDown for keys whose following KeyPress must be ignored; it is
        /// reset on every KeyDown.
        /// </summary>
        private bool skipKeyPress = false;
        /// <summary>
        /// Column whose header currently shows a sort glyph; -1 until the first header click.
        /// </summary>
        private int _previouslySortedColumn = -1;

        private string defaultToolTipMessage = "Double-click or press Return key to search the selected Symbol.\n" +
                                               "Press \"Esc\" key to close the search dialog.";

        private System.ComponentModel.IContainer components = null;
        private Label labelSearch;
        private TextBox textBoxSearch;
        private Button buttonSearch;
        private Button buttonCancel;
        private ImageList imageListStatus;
        private Button buttonHelp;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="BufferSearchDlg"/> class.
        /// </summary>
        /// <param name="access">The access.</param>
        /// <param name="searchBuffer">The search buffer.</param>
        /// <param name="caseSensitive">The case sensitive.</param>
        public BufferSearchDlg(Access access,
                               string searchBuffer,
                               bool? caseSensitive)
        {
            // Set before any control is created, so building this form's controls does not install
            // a WindowsFormsSynchronizationContext on the calling thread.
            WindowsFormsSynchronizationContext.AutoInstall = false;

            searchString = searchBuffer;
            searchCaseSensitive = caseSensitive;

            IFGUILibrary guiLibrary = Object.GetInterface<IFGUILibrary>(Object.CreateObject<Object>("torneTec.EIF.GuiConfiguration"));
            baseAccess = guiLibrary.GetKernelAccess() as Access;

            // InitializeComponent creates the text box, buttons, label and image list. The symbol
            // grid and its two columns below are built by hand afterwards, which is why the grid
            // is added to Controls explicitly further down.
            InitializeComponent();
            this.Icon = Resources.ApplIco;
            dataGridViewSymbols = new DoubleBufferedDataGridView();
            this.colSymbolName = new DataGridViewTextBoxColumn();
            this.colSymbolStatus = new DataGridViewImageColumn();

            this.dataGridViewSymbols.Anchor =
                ((AnchorStyles.Top | AnchorStyles.Bottom)
                | AnchorStyles.Left)
                | AnchorStyles.Right;
            this.dataGridViewSymbols.AllowUserToAddRows = false;
            this.dataGridViewSymbols.BorderStyle = BorderStyle.Fixed3D;
            this.dataGridViewSymbols.AllowUserToDeleteRows = false;
            this.dataGridViewSymbols.AllowUserToResizeRows = false;
            this.dataGridViewSymbols.BackgroundColor = SystemColors.Window;
            this.dataGridViewSymbols.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewSymbols.Columns.AddRange(
                colSymbolName,
                colSymbolStatus);
            this.dataGridViewSymbols.Location = new Point(12, 35);
            this.dataGridViewSymbols.Name = "dataGridViewSymbols";
            this.dataGridViewSymbols.GridColor = SystemColors.ControlLight;
            this.dataGridViewSymbols.ReadOnly = true;
            this.dataGridViewSymbols.MultiSelect = false;
            this.dataGridViewSymbols.RowHeadersVisible = false;
            this.dataGridViewSymbols.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dataGridViewSymbols.ShowCellErrors = false;
            this.dataGridViewSymbols.ShowEditingIcon = false;
            this.dataGridViewSymbols.ShowRowErrors = false;
            this.dataGridViewSymbols.ScrollBars = ScrollBars.Both;
            this.dataGridViewSymbols.Size = new Size(391, 345);
            this.dataGridViewSymbols.TabIndex = 0;
            // In virtual mode the grid stores no values. For each displayed cell it raises
            // CellValueNeeded, and dataGridViewSymbols_CellValueNeeded answers from
            // myVirtualListCache by row index.
            this.dataGridViewSymbols.VirtualMode = true;

            this.dataGridViewSymbols.KeyDown += new KeyEventHandler(this.dataGridViewSymbols_KeyDown);
            this.dataGridViewSymbols.KeyPress += new KeyPressEventHandler(this.dataGridViewSymbols_KeyPress);
            this.dataGridViewSymbols.CellMouseDoubleClick += new DataGridViewCellMouseEventHandler(this.dataGridViewSymbols_CellMouseDoubleClick);
            this.dataGridViewSymbols.CellValueNeeded += new DataGridViewCellValueEventHandler(this.dataGridViewSymbols_CellValueNeeded);
            this.dataGridViewSymbols.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(this.dataGridViewSymbols_ColumnHeaderMouseClick);
            this.dataGridViewSymbols.Enter += new EventHandler(this.dataGridViewSymbols_Enter);
            this.dataGridViewSymbols.Leave += new EventHandler(this.dataGridViewSymbols_Leave);

            this.colSymbolName.HeaderText = "Symbols";
            this.colSymbolName.MinimumWidth = 50;
            this.colSymbolName.Name = "colSymbolName";
            this.colSymbolName.ReadOnly = true;
            // Programmatic sort mode keeps the grid from sorting on its own. Header clicks go to
            // dataGridViewSymbols_ColumnHeaderMouseClick, which sorts the backing list and sets
            // the glyphs itself.
            this.colSymbolName.SortMode = DataGridViewColumnSortMode.Programmatic;
            this.colSymbolName.Width = 300;

            this.colSymbolStatus.HeaderText = "Status";
            this.colSymbolStatus.MinimumWidth = 50;
            this.colSymbolStatus.Name = "colSymbolStatus";
            this.colSymbolStatus.ReadOnly = true;
            this.colSymbolStatus.SortMode = DataGridViewColumnSortMode.Programmatic;
            this.colSymbolStatus.Width = 70;

            this.Controls.Add(this.dataGridViewSymbols);
            // The initial order is by symbol name, ascending; the sorter's case handling is fixed
            // here from the constructor's flag.
            columnSorter = new DataGridViewColumnSorter(0, searchCaseSensitive);

            this.access = access;
            // The container carries the Access instance, registered under its type, and is passed
            // to every relation accessor lookup below.
            handle = new Container("", "");
            handle.Add(typeof(Access), access);
            symbolsCache = new List<IObjectBase>();
            // Accessors are looked up once per dialog and then used from both the UI thread and
            // the worker thread.
            datName = access.DataAspect.GetDataAccessor<string>("Name");
            datIsAddOnCode = access.DataAspect.GetDataAccessor<bool>("IsAddOnCode");
            datFlags = access.DataAspect.GetDataAccessor<uint>("Flags");
            relApplication = access.DataAspect.GetRelationAccessor("torneTec_EIF_Application", handle);
            relAddressableInverse = access.DataAspect.GetRelationAccessor("torneTec_EIF_AddressableInverse", handle);
            relSWModule = access.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule", handle);
            relSymbol = access.DataAspect.GetRelationAccessor("torneTec_EIF_Symbol", handle);
            relCfgEntToStatus = access.DataAspect.GetRelationAccessor(
                "torneTec_EIF_ConfigurationEntitiesTodSPACE_EIF_Cfg_Status", handle);
            relStatusToOrigCfgEnt = access.DataAspect.GetRelationAccessor(
                "torneTec_EIF_Cfg_StatusTodSPACE_EIF_ConfigurationEntitiesOrig", handle);
            relObjVisible = access.DataAspect.GetRelationAccessor("torneTec_EIF_GUIHandler_Objects_Visible", handle);

            // The 1000 ms set here never takes effect in this class: every RestartTimer call sets
            // the interval to 500 ms or 1 ms before starting the timer.
            timer = new System.Windows.Forms.Timer(this.components);
            timer.Interval = 1000; // set up the timer to 1 sec timeout
            timer.Tick += new EventHandler(timer_Tick);

            // System.Timers timers raise Elapsed on a thread-pool thread, so both handlers move to
            // the UI thread through Invoke before touching controls. Adding them to components
            // gets them disposed with the form.
            timerSymbolsUsed = new Timer();
            timerSymbolsUsed.Interval = 10; // set up the timer to 10 ms timeout
            timerSymbolsUsed.Elapsed += new ElapsedEventHandler(timerSymbolsUsed_Elapsed);
            this.components.Add(timerSymbolsUsed);

            timerGridViewUpdate = new Timer();
            timerGridViewUpdate.Interval = 300; // set up the timer to 300 ms timeout
            timerGridViewUpdate.Elapsed += new ElapsedEventHandler(timerGridViewUpdate_Elapsed);
            this.components.Add(timerGridViewUpdate);

            // Search and Cancel stay disabled until the worker's final UpdateGridView pass, run
            // with restartUpdate false, enables them.
            buttonSearch.Enabled = false;
            buttonCancel.Enabled = false;

            this.toolTips = new ToolTip(this.components);
            this.toolTips.AutoPopDelay = 4000;
            this.toolTips.InitialDelay = 500;
            this.toolTips.ReshowDelay = 500;
            this.toolTips.ShowAlways = true;
            this.toolTips.SetToolTip(this.textBoxSearch,
                                     "Allowed characters are: \"a-Z0-9_*.[]\".\n" +
                                     "Press \"Esc\" key to close the search dialog.");
        }
        #endregion

        #region events
        /// <summary>
        /// Handle visibility of Buffer search dialog.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void BufferSearchDlg_VisibleChanged(object sender, EventArgs e)
        {
            // The event also fires when the form is hidden; loading starts only when the form
            // becomes visible.
            if (!this.Visible)
            {
                return;
            }

            // The load is started from a 10 ms timer rather than here, so this handler returns
            // before any loading work begins.
            timerSymbolsUsed.Start();
        }

        /// <summary>
        /// Event handler for timerSymbolsUsed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void timerSymbolsUsed_Elapsed(object sender, EventArgs e)
        {
            // Stopped first because a System.Timers.Timer repeats by default; this makes the load
            // start once per showing.
            timerSymbolsUsed.Stop();
            SymbolsUsedTask();
        }

        /// <summary>
        /// Invoker function for SymbolsUsedTask.
        /// </summary>
        private void SymbolsUsedTask()
        {
            // Elapsed arrives on a pool thread, so the method calls itself again on the UI thread
            // through Invoke. Any exception from Invoke, such as one raised when the window handle
            // no longer exists, is discarded and the call ends.
            if (this.InvokeRequired)
            {
                SymbolsUsedTaskCallback callback = SymbolsUsedTask;
                try
                {
                    Invoke(callback);
                }
                catch (Exception)
                {
                    ;
                }
                return;
            }
            // Puts the initial search text in the box. The grid stays disabled and the wait cursor
            // stays on until the worker's final refresh restores them.
            textBoxSearch.Text = searchString;
            dataGridViewSymbols.Focus();
            Application.UseWaitCursor = true;
            restartUpdate = true;
            this.dataGridViewSymbols.Enabled = false;

            // The object graph is read on its own thread, so the UI thread stays free to paint and
            // to run the periodic refreshes while the walk proceeds.
            Thread getAllSymbolsWorkerThread = new Thread(GetAllSymbolsWorkerTask);
            getAllSymbolsWorkerThread.Name = "Occurrences/symbols get working thread";
            getAllSymbolsWorkerThread.Start();

            // Blocks the UI thread in 1 ms steps until the new thread reports that it is running.
            while (!getAllSymbolsWorkerThread.IsAlive)
            {
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Event handler for timerGridViewUpdate.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void timerGridViewUpdate_Elapsed(object sender, EventArgs e)
        {
            // Stopped while the refresh runs. Invoke is synchronous, so the refresh has finished
            // before the restart below, and refreshes cannot overlap. Once restartUpdate is false
            // the timer is not restarted.
            timerGridViewUpdate.Stop();
            GridViewUpdateTask();
            if (restartUpdate)
            {
                timerGridViewUpdate.Start();
            }
        }

        /// <summary>
        /// Invoker function for GridViewUpdateTask.
        /// </summary>
        private void GridViewUpdateTask()
        {
            if (this.InvokeRequired)
            {
                GridViewUpdateTaskCallback callback = GridViewUpdateTask;
                try
                {
                    Invoke(callback);
                }
                catch (Exception)
                {
                    ;
                }
                return;
            }
            // While loading, the grid is rebuilt with statuses from the partly filled occurrence
            // cache. After the worker's final pass this branch only clears the wait cursor.
            if (restartUpdate)
            {
                UpdateGridView(false);
            }
            else
            {
                Application.UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Task to get all symbols and occurrences in the visible configuration pane.
        /// </summary>
        private void GetAllSymbolsWorkerTask()
        {
            // One read transaction spans both the symbol collection and the graph walk; it ends
            // just before the final refresh.
            IAccessTransaction ta = access.TransactionAspect.StartReadTransaction();
            // tv and tf must be assigned before the form is shown, because this runs right after
            // the form becomes visible.
            var topApps = tv.RepresentedValue(tf.TopNodes);
            cacheUsedSymbols = new Dictionary<IObjectBase, Dictionary<string, List<IObjectBase>>>();
            // For each top node that has an application child, the module symbols are collected
            // first, and then every object reachable over the visible-objects relation is recorded
            // by name.
            foreach (IObjectBase appKernMod in topApps)
            {
                var appKern = relApplication.Children(appKernMod).FirstOrDefault();
                if (appKern != null)
                {
                    var appModules = relSWModule.Children(appKern);
                    foreach (IObjectBase appModule in appModules)
                    {
                        var obj = appModule;
                        // For a module that is not add-on code, symbols come from the entity
                        // reached through the status relation and then the original-entity
                        // relation. If a status exists but has no original, obj becomes null and
                        // the module is skipped. A module without a status, and any add-on module,
                        // is used as it is.
                        if (!datIsAddOnCode.GetValue(appModule))
                        {
                            var cfgEntStat = relCfgEntToStatus.Children(appModule).FirstOrDefault();
                            if (cfgEntStat != null)
                            {
                                obj = relStatusToOrigCfgEnt.Children(cfgEntStat).FirstOrDefault();
                            }
                        }
                        if (obj != null)
                        {
                            lock (symbolsCache)
                            {
                                // Symbols whose Flags value has bit 0x00000010 set are left out.
                                // The lock is needed because UpdateGridView enumerates
                                // symbolsCache on the UI thread.
                                symbolsCache.AddRange(relSymbol.Children(obj).Where(o => !((datFlags.GetValue(o) & 0x00000010) == 0x00000010)));
                            }
                        }
                    }
                    // This refresh shows names only, all with status none, as soon as this top
                    // node's symbols are in, and skips the slower status lookup.
                    UpdateGridView(true);

                    // The dictionary is registered before the walk fills it, so refreshes during
                    // the walk see partial occurrence lists. AddOccurrence and CacheCheckSymbol
                    // lock the dictionary itself for each access.
                    var symbols = new Dictionary<string, List<IObjectBase>>();
                    lock (cacheUsedSymbols)
                    {
                        cacheUsedSymbols.Add(appKernMod, symbols);
                    }

                    // Nodes reached through both the pre-visit callback and the leaf-visit
                    // callback of the walk are recorded by their Name value.
                    var dfs = new DepthFirstSearch<IObjectBase>();
                    dfs.PreVisit = (n, p) =>
                    {
                        AddOccurrence(n, symbols);
                        return true;
                    };
                    dfs.LeafVisit = (n, p) =>
                    {
                        AddOccurrence(n, symbols);
                    };
                    // Starts, or restarts, the 300 ms refresh cycle that runs
                    // UpdateGridView(false) on the UI thread while the walk below proceeds.
                    timerGridViewUpdate.Start();
                    dfs.Apply(relObjVisible, new IObjectBase[] { appKern });
                }
            }
            access.TransactionAspect.EndReadTransaction(ta);
            // Clearing the flag stops the refresh timer from restarting. It also lets the final
            // UpdateGridView pass restore the cursor and re-enable the grid and buttons.
            restartUpdate = false;
            UpdateGridView(false);
        }

        /// <summary>
        /// Event handler for timer.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void timer_Tick(object sender, EventArgs e)
        {
            // Runs once per debounce. It rebuilds the rows from the current searchString and
            // selects the first row. The buttons disabled here come back only if UpdateGridView
            // finds that loading is finished.
            timer.Stop();
            buttonSearch.Enabled = false;
            buttonCancel.Enabled = false;
            bool hasFocus = textBoxSearch.Focused;
            UpdateGridView(false);
            if (hasFocus)
            {
                textBoxSearch.Focus();
            }
            SelectAndEnsureVisible(0);
        }

        /// <summary>
        /// Adds the occurrence.
        /// </summary>
        /// <param name="occ">The occurrence.</param>
        /// <param name="symbols">The symbols.</param>
        private void AddOccurrence(IObjectBase occ, Dictionary<string, List<IObjectBase>> symbols)
        {
            // Occurrences are grouped by Name value. A name already present gets the object
            // appended to its existing list, so one symbol name can map to many objects.
            string name = datName.GetValue(occ);
            List<IObjectBase> symbol;
            lock (symbols)
            {
                if (!symbols.TryGetValue(name, out symbol))
                {
                    symbol = new List<IObjectBase>();
                    symbols.Add(name, symbol);
                }
                symbol.Add(occ);
            }
        }

        /// <summary>
        /// Checks if symbol is used.
        /// </summary>
        /// <param name="name">The symbol to be checked.</param>
        /// <returns>True if symbol is used, false otherwise.</returns>
        private bool CacheCheckSymbol(string name)
        {
            // Returns true as soon as any top node's dictionary contains the name. The outer lock
            // keeps the worker from adding a top node while the keys are enumerated.
            lock (cacheUsedSymbols)
            {
                foreach (IObjectBase obj in cacheUsedSymbols.Keys)
                {
                    Dictionary<string, List<IObjectBase>> symbols;
                    if (cacheUsedSymbols.TryGetValue(obj, out symbols))
                    {
                        List<IObjectBase> symbol;
                        lock (symbols)
                        {
                            if (symbols.TryGetValue(name, out symbol))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Update the GridView component.
        /// </summary>
        /// <param name="noSubitem">True if the symbol status is not to be determined.</param>
        private void UpdateGridView(bool noSubitem)
        {
            // Same marshaling pattern as SymbolsUsedTask, passing noSubitem through Invoke.
            // Exceptions from Invoke are discarded.
            if (this.InvokeRequired)
            {
                UpdateGridViewCallback callback = UpdateGridView;
                try
                {
                    Invoke(callback, noSubitem);
                }
                catch (Exception)
                {
                    ;
                }
                return;
            }

            Application.UseWaitCursor = true;
            Cursor = Cursors.WaitCursor;

            Regex regex;
            string filter;
            // Prefix match with * as a wildcard, and every other character taken literally. For
            // example, "MOT*SPD" is escaped to "MOT\*SPD" and becomes "^MOT.*SPD", which matches
            // "MOT_SPD" and "MOTXSPDY" but not "XMOTSPD".
            filter = "^" + Regex.Escape(searchString).Replace("\\*", ".*");
            
            // A null flag counts as case-insensitive here.
            if (searchCaseSensitive ?? false)
            {
                regex = new Regex(filter, RegexOptions.Compiled);
            }
            else
            {
                regex = new Regex(filter, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }

            // Read transaction for the relation reads done by the status lookup below.
            IAccessTransaction ta = access.TransactionAspect.StartReadTransaction();

            // Rebuilt from scratch on every call; the grid picks up the new list once RowCount is
            // reset below.
            myVirtualListCache = new List<DataGridRowCellsValues>();
            lock (symbolsCache)
            {
                foreach (IObjectBase obj in symbolsCache)
                {
                    string symbolName = datName.GetValue(obj);
                    if (regex.IsMatch(symbolName))
                    {
                        DataGridRowCellsValues cellsValues = new DataGridRowCellsValues(symbolName,
                                                                                        DataGridRowCellsValues.SymbolStatusTypeEnum.none);
                        // With noSubitem, every row keeps status none. Such rows show the blank
                        // status image, are drawn in gray and cannot be chosen for a search.
                        if (!noSubitem)
                        {
                            // Status rule: a symbol with no addressable-inverse children is
                            // not_referenced. Otherwise it is referenced if its name appears in
                            // any top node's occurrence cache, and referenced_filtered if it does
                            // not. While loading is still under way, a row can therefore move from
                            // referenced_filtered to referenced on a later refresh.
                            var occ = relAddressableInverse.Children(obj);
                            if (!occ.Any())
                            {
                                cellsValues.SymbolStatusType = DataGridRowCellsValues.SymbolStatusTypeEnum.not_referenced;
                            }
                            else
                            {
                                if (CacheCheckSymbol(symbolName))
                                {
                                    cellsValues.SymbolStatusType = DataGridRowCellsValues.SymbolStatusTypeEnum.referenced;
                                }
                                else
                                {
                                    cellsValues.SymbolStatusType = DataGridRowCellsValues.SymbolStatusTypeEnum.referenced_filtered;
                                }
                            }
                        }
                        myVirtualListCache.Add(cellsValues);
                    }
                }
            }
            // An empty result still yields one row, the placeholder, so the grid always has at
            // least one row after a refresh.
            if (myVirtualListCache.Count == 0)
            {
                DataGridRowCellsValues errMsg = new DataGridRowCellsValues(noMatchFound,
                                                                            DataGridRowCellsValues.SymbolStatusTypeEnum.none);
                myVirtualListCache.Add(errMsg);
            }

            access.TransactionAspect.EndReadTransaction(ta);

            // Sorting with the current sorter keeps the column and direction the user last chose
            // in the header.
            myVirtualListCache.Sort(columnSorter);
            // Setting RowCount to 0 first drops every row, so the grid asks again for all cells
            // through CellValueNeeded, even when the match count is unchanged.
            this.dataGridViewSymbols.RowCount = 0;
            this.dataGridViewSymbols.RowCount = myVirtualListCache.Count;
            this.dataGridViewSymbols.Update();

            // Intermediate refreshes during loading leave the wait cursor on and the grid and
            // buttons disabled; only the pass made after restartUpdate turns false restores them.
            if (!restartUpdate)
            {
                Application.UseWaitCursor = false;
                Cursor = Cursors.Default;
                this.dataGridViewSymbols.Cursor = Cursors.Default;
                buttonSearch.Enabled = true;
                buttonCancel.Enabled = true;
                Application.DoEvents();
                this.dataGridViewSymbols.Enabled = true;
            }
        }

        /// <summary>
        /// Event handler see MSDN documentation.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void dataGridViewSymbols_Enter(object sender, EventArgs e)
        {
            // When the grid has focus the selected row uses the system highlight colors.
            dataGridViewSymbols.DefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewSymbols.DefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
        }

        /// <summary>
        /// Event handler see MSDN documentation.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void dataGridViewSymbols_Leave(object sender, EventArgs e)
        {
            // When the grid loses focus the selection is drawn in the control color, so the
            // selected row stays marked but muted.
            dataGridViewSymbols.DefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Control;
            dataGridViewSymbols.DefaultCellStyle.SelectionForeColor = this.ForeColor;
        }

        /// <summary>
        /// Event handler see MSDN documentation.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void dataGridViewSymbols_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+V in the grid appends the cleaned clipboard text to the end of searchString.
            // RestartTimer(true) then copies it into the text box and schedules a refresh after
            // 500 ms.
            if ((Keys.V == e.KeyCode) && e.Control) //override paste (Keys.V + Keys.Control)
            {
                string text = Clipboard.GetText();
                // "!" lifts over bool?, so null becomes null and then true through ??, false
                // becomes true, and true becomes false. Text is therefore uppercased unless case
                // sensitivity is explicitly true.
                if (!searchCaseSensitive ?? true)
                {
                    text = text.ToUpper();
                }
                searchString += CleanSearchString(text);
                RestartTimer(true);
                e.SuppressKeyPress = true;
            }
            else if (Keys.Return == e.KeyCode)
            {
                // Suppressing the key keeps Return from also reaching KeyPress; the selected row
                // is then processed as if double-clicked.
                e.SuppressKeyPress = true; // doesn't call any Keypress Event
                CloseDialogAfterSelection();
            }
            else if (Keys.Escape == e.KeyCode)
            {
                // Escape is ignored while loading.
                if (!restartUpdate)
                {
                    DialogResult = DialogResult.Cancel;
                    e.SuppressKeyPress = true; // doesn't call any Keypress Event
                    this.Close();
                }
            }
            else if (Keys.Back == e.KeyCode) // back space
            {
                // Removes the last character, for example "ABC" becomes "AB". An empty string
                // stays empty and schedules no refresh.
                if (0 < searchString.Length)
                {
                    searchString = searchString.Substring(0, searchString.Length - 1); //remove last char
                    RestartTimer(true);
                }
                e.SuppressKeyPress = true; //cancels event call dataGridViewSymbols_KeyPress event
            }
            else if (Keys.Delete == e.KeyCode) // delete
            {
                // Delete clears the whole filter rather than a single character.
                if (0 < searchString.Length)
                {
                    searchString = ""; //remove all chars
                    RestartTimer(true);
                }
                e.SuppressKeyPress = true; //cancels event call dataGridViewSymbols_KeyPress event
            }
        }

        /// <summary>
        /// Event handler see MSDN documentation.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void dataGridViewSymbols_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Accepts word characters, brackets, dot and star, appending them to the end of
            // searchString. Handled is always set, so the grid itself never processes the
            // character.
            Regex regex = new Regex(@"[\w\[\]\.\*]+", RegexOptions.Compiled);
            string keyText = e.KeyChar.ToString();
            if (regex.IsMatch(keyText))
            {
                if (!searchCaseSensitive ?? true)
                {
                    keyText = keyText.ToUpper();
                }
                searchString += keyText;
                RestartTimer(true); // update searchString, trigger update timer
            }
            e.Handled = true; // if this is true this event will be the last processed event which catches a keystroke from the user, e.g. KeyDown is not called after this function anymore.
        }

        /// <summary>
        /// Selects and ensures visible a row in the DataGridView.
        /// </summary>
        /// <param name="index">The row index.</param>
        private void SelectAndEnsureVisible(int index)
        {
            // Moves focus to the grid. When rows exist, index must be a valid row; setting
            // CurrentCell scrolls that row into view.
            dataGridViewSymbols.Focus();
            if (0 < dataGridViewSymbols.Rows.Count)
            {
                dataGridViewSymbols.Rows[index].Visible = true;
                dataGridViewSymbols.Rows[index].Selected = true;
                dataGridViewSymbols.CurrentCell = dataGridViewSymbols.Rows[index].Cells[0];
            }
        }

        /// <summary>
        /// Event handler see MSDN documentation.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void dataGridViewSymbols_CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Header double-clicks report RowIndex -1 and are ignored.
            if (0 <= e.RowIndex)
            {
                CloseDialogAfterSelection();
            }
        }

        /// <summary>
        /// Close the search dialog.
        /// </summary>
        private void CloseDialogAfterSelection()
        {
            // None keeps the form open unless the branch below closes it. Stopping the debounce
            // timer keeps a pending refresh from rebuilding the rows after a choice. While
            // loading, nothing else happens.
            this.DialogResult = DialogResult.None;
            timer.Stop();
            if (restartUpdate)
            {
                return;
            }
            // A single selected referenced row completes the search. Rows with status none, such
            // as the placeholder or rows from a names-only refresh, are ignored. The other
            // statuses show an explanation and leave the dialog open.
            if (1 == dataGridViewSymbols.SelectedRows.Count)
            {
                // The grid does no sorting of its own, so the selected row's index points straight
                // into myVirtualListCache.
                DataGridRowCellsValues cellsValues = myVirtualListCache[dataGridViewSymbols.SelectedRows[0].Index];
                if (DataGridRowCellsValues.SymbolStatusTypeEnum.none != cellsValues.SymbolStatusType)
                {
                    string symbol = cellsValues.SymbolName;
                    if (DataGridRowCellsValues.SymbolStatusTypeEnum.referenced == cellsValues.SymbolStatusType)
                    {
                        DialogResult = DialogResult.OK;
                        searchString = symbol;
                        // The result is read from cacheUsedSymbols under a new read transaction
                        // before the form closes.
                        occurrences = GetVisibleOccurrencesWithName(symbol);
                        Application.UseWaitCursor = false;
                        Close();
                    }
                    else
                    {
                        ShowDisabledSymbolMessage(symbol, cellsValues.SymbolStatusType);
                    }
                }
            }
        }

        /// <summary>
        /// Gets all visible occurrences with a symbol name.
        /// </summary>
        /// <param name="name">The symbol name.</param>
        /// <returns>The list of occurrences.</returns>
        private List<IObjectBase> GetVisibleOccurrencesWithName(string name)
        {
            // Concatenates, in top-node order, the cached occurrences of the name for each top
            // node that has an application child. Nodes missing from cacheUsedSymbols or lacking
            // the name add nothing, so the result can be an empty list.
            IAccessTransaction ta = access.TransactionAspect.StartReadTransaction();
            var topApps = tv.RepresentedValue(tf.TopNodes);
            List<IObjectBase> outOccurrences = new List<IObjectBase>();
            foreach (IObjectBase appKernMod in topApps)
            {
                var appKern = relApplication.Children(appKernMod).FirstOrDefault();
                if (appKern != null)
                {
                    Dictionary<string, List<IObjectBase>> symbols;
                    if (cacheUsedSymbols.TryGetValue(appKernMod, out symbols))
                    {
                        List<IObjectBase> symbol;
                        if (symbols.TryGetValue(name, out symbol))
                        {
                            outOccurrences.AddRange(symbol);
                        }
                    }
                }
            }
            access.TransactionAspect.EndReadTransaction(ta);
            return outOccurrences;
        }

        /// <summary>
        /// Show a message box with information about a disabled symbol.
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        /// <param name="symbolStatusType">The symbol status.</param>
        private void ShowDisabledSymbolMessage(string symbol, DataGridRowCellsValues.SymbolStatusTypeEnum symbolStatusType)
        {
            // Only the two non-referenced statuses produce a message; any other status is silently
            // ignored.
            if (symbolStatusType == DataGridRowCellsValues.SymbolStatusTypeEnum.not_referenced)
            {
                MessageBox.Show(this, 
                                "No reference was found in the ECU application for the '" + symbol + "' symbol." +
                                " A search operation will have no results.",
                                "Search Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (symbolStatusType == DataGridRowCellsValues.SymbolStatusTypeEnum.referenced_filtered)
            {
                MessageBox.Show(this, 
                                "The '" + symbol + "' symbol is filtered out or not available in the Configuration pane." +
                                " A search operation will have no results.",
                                "Search Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Event handler see MSDN documentation.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void textBoxSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Reset on every key so that only keys flagged below make textBoxSearch_KeyPress
            // discard their character.
            skipKeyPress = false;

            // Unlike the grid's paste, which appends, this inserts the cleaned clipboard text at
            // the caret, replacing any selection.
            if ((Keys.V == e.KeyCode) && e.Control) //override paste (Keys.V + Keys.Control)
            {
                string text = Clipboard.GetText();

                if (!searchCaseSensitive ?? true)
                {
                    text = text.ToUpper();
                }

                text = CleanSearchString(text);
                InsertText(text);
                e.SuppressKeyPress = true;
                RestartTimer(false);
            }
            else if (Keys.Return == e.KeyCode)
            {
                // Return in the text box moves focus to the first row but does not start a search.
                if (dataGridViewSymbols.Enabled)
                {
                    SelectAndEnsureVisible(0);
                }
                e.SuppressKeyPress = true;
            }
            else if (Keys.Escape == e.KeyCode)
            {
                // While loading, Escape is swallowed without closing.
                if (!restartUpdate)
                {
                    DialogResult = DialogResult.Cancel;
                    this.Close();
                }
                e.SuppressKeyPress = true;
            }
            else if (Keys.Up == e.KeyCode || Keys.Down == e.KeyCode)
            {
                if (dataGridViewSymbols.Enabled)
                {
                    // Up jumps to the last row and Down to the first; with 5 rows, Up selects
                    // index 4.
                    SelectAndEnsureVisible(Keys.Up == e.KeyCode ? dataGridViewSymbols.Rows.Count - 1 : 0);
                }
                skipKeyPress = true;
            }
            else if (Keys.Back == e.KeyCode || Keys.Delete == e.KeyCode)
            {
                // The text box performs the deletion itself, and TextChanged updates searchString.
                // The length is checked before the edit, so Back or Delete in an already empty box
                // schedules no refresh.
                skipKeyPress = true;
                if (0 < textBoxSearch.Text.Length)
                {
                    RestartTimer(false);
                }
            }
            else if (Keys.Insert == e.KeyCode || Keys.Left == e.KeyCode || Keys.Right == e.KeyCode || Keys.Home == e.KeyCode
                     || Keys.End == e.KeyCode || Keys.ControlKey == e.KeyCode || Keys.Menu == e.KeyCode|| Keys.ShiftKey == e.KeyCode
                     || Keys.Capital == e.KeyCode || Keys.Alt == e.KeyCode)
            {
                // Caret-movement and modifier keys cancel a pending refresh and mark their
                // KeyPress, if any, to be ignored.
                skipKeyPress = true;
                timer.Stop();
            }
        }

        /// <summary>
        /// Event handler see MSDN documentation.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void textBoxSearch_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Characters for keys flagged in KeyDown are let through to the text box untouched.
            if (skipKeyPress)
            {
                // Discard keypress
            }
            else
            {
                // Characters outside word characters, brackets, dot and star are dropped when they
                // are symbols, punctuation, separators or numbers. For example, '-' and ' ' are
                // dropped, while '_' is accepted. Control characters fall into none of these
                // groups and pass through to the text box.
                Regex regex = new Regex(@"[\w\[\]\.\*]+", RegexOptions.Compiled);
                string keyText = e.KeyChar.ToString();
                if (!regex.IsMatch(keyText))
                {
                    if (char.IsSymbol(keyText[0]))
                    {
                        e.Handled = true;
                    }
                    if (char.IsPunctuation(keyText[0]))
                    {
                        e.Handled = true;
                    }
                    if (char.IsSeparator(keyText[0]))
                    {
                        e.Handled = true;
                    }
                    if (char.IsNumber(keyText[0]))
                    {
                        e.Handled = true;
                    }
                }
                else
                {
                    if (!searchCaseSensitive ?? true)
                    {
                        // Uppercases the accepted character in place, 'a' becoming 'A', unless
                        // case sensitivity is explicitly true; the text box then inserts the
                        // changed character.
                        e.KeyChar = keyText.ToUpper()[0];
                    }
                    RestartTimer(false);
                }
            }
        }

        /// <summary>
        /// Restart update timer.
        /// </summary>
        /// <param name="updateTextBox">The condition to update the text box component.</param>
        private void RestartTimer(bool? updateTextBox)
        {
            // A non-null argument gives a 500 ms delay and a null argument gives 1 ms. Only true
            // also writes searchString into the text box, which is what the grid key handlers need
            // because they edit searchString directly.
            timer.Stop();
            if (null != updateTextBox)
            {
                timer.Interval = 500; // set up the timer to 0.5 sec timeout
            }
            else
            {
                timer.Interval = 1; // set up the timer to 1 ms timeout
            }
            timer.Start();
            if (updateTextBox ?? false)
            {
                textBoxSearch.Text = searchString;
            }
        }

        /// <summary>
        /// Returns a cleaned string with the valid characters.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <returns>The cleaned string.</returns>
        private string CleanSearchString(string str)
        {
            // Removes every character outside word characters, brackets, dot and star, for example
            // "A-B C*" becomes "ABC*".
            Regex regex = new Regex(@"[^\w\[\]\.\*]+", RegexOptions.Compiled);
            string cleaned = regex.Replace(str, "");
            return cleaned;
        }

        /// <summary>
        /// Inserts text in the text box component.
        /// </summary>
        /// <param name="text">The text.</param>
        private void InsertText(string text)
        {
            // Replaces the current selection with text and puts the caret after it. For example,
            // "ABCD" with SelectionStart 1 and SelectionLength 2, inserting "X", gives "AXD" with
            // the caret at 2.
            int startPos = textBoxSearch.SelectionStart;
            int endPos = startPos + textBoxSearch.SelectionLength;
            textBoxSearch.Text = textBoxSearch.Text.Substring(0, startPos) + text + textBoxSearch.Text.Substring(endPos);
            textBoxSearch.SelectionStart = startPos + text.Length;
        }

        /// <summary>
        /// Event handler see MSDN documentation.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void textBoxSearch_TextChanged(object sender, EventArgs e)
        {
            // Keeps searchString in step with every edit of the box, including edits made by
            // RestartTimer and InsertText.
            searchString = textBoxSearch.Text;
        }

        /// <summary>
        /// Event handler see MSDN documentation.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void buttonSearch_Click(object sender, EventArgs e)
        {
            // Same path as Return or a double-click on a row.
            CloseDialogAfterSelection();
        }

        /// <summary>
        /// Event handler see MSDN documentation.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Ignored while loading. The button is also disabled until loading ends, and the
            // designer gives it DialogResult.Cancel.
            if (!restartUpdate)
            {
                Close();
            }
        }

        /// <summary>
        /// Event handler see MSDN documentation.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void dataGridViewSymbols_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Clicks before the first refresh do nothing, because there are no rows to sort yet.
            if (null == myVirtualListCache)
            {
                return;
            }

            Cursor = Cursors.WaitCursor;

            // Clicking the current sort column flips its direction; clicking another column sorts
            // that column ascending.
            if (e.ColumnIndex == columnSorter.ColumnToSort)
            {
                // Reverse the current sort direction for this column
                if (columnSorter.OrderOfSort == SortOrder.Ascending)
                {
                    columnSorter.OrderOfSort = SortOrder.Descending;
                }
                else
                {
                    columnSorter.OrderOfSort = SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted
                columnSorter.ColumnToSort = e.ColumnIndex;

                // Set the SortOrder to Ascending as default
                columnSorter.OrderOfSort = SortOrder.Ascending;
            }

            // The selected name is remembered so the same symbol can be reselected after sorting;
            // the placeholder text counts as a name too.
            string selectedItem = "";

            if (1 == dataGridViewSymbols.SelectedRows.Count)
            {
                selectedItem = (string)dataGridViewSymbols.SelectedRows[0].Cells[colSymbolName.Index].Value;
            }

            myVirtualListCache.Sort(columnSorter);

            if (!string.IsNullOrEmpty(selectedItem))
            {
                // Reselects the first row whose name equals the remembered one.
                int index = myVirtualListCache.FindIndex(0, o => o.SymbolName == selectedItem);
                SelectAndEnsureVisible(index);
            }

            this.SetSortIcons(e.ColumnIndex);
            Cursor = Cursors.Default;
            // The row count does not change, so the grid is only repainted, which pulls the
            // re-sorted values through CellValueNeeded.
            dataGridViewSymbols.Invalidate();
        }

        /// <summary>
        /// Event handler for CellValueNeeded DataGridView.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void dataGridViewSymbols_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            // Guards against requests for rows beyond the current list.
            if (e.RowIndex >= myVirtualListCache.Count)
            {
                return;
            }
            DataGridRowCellsValues cellsValues = myVirtualListCache[e.RowIndex];
            if (e.ColumnIndex == colSymbolName.Index)
            {
                e.Value = cellsValues.SymbolName;
                // Only referenced rows are drawn in normal text color; rows with any other status,
                // including the placeholder, are drawn in gray.
                dataGridViewSymbols.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = defaultToolTipMessage;
                if (DataGridRowCellsValues.SymbolStatusTypeEnum.referenced == cellsValues.SymbolStatusType)
                {
                    dataGridViewSymbols.Rows[e.RowIndex].Cells[e.ColumnIndex].Style.ForeColor = SystemColors.ControlText;
                }
                else
                {
                    dataGridViewSymbols.Rows[e.RowIndex].Cells[e.ColumnIndex].Style.ForeColor = SystemColors.GrayText;
                }
            }
            else if (e.ColumnIndex == colSymbolStatus.Index)
            {
                // The image keys are the names given to the image list entries in
                // InitializeComponent. The none status shows its image without a tool tip.
                if (DataGridRowCellsValues.SymbolStatusTypeEnum.none == cellsValues.SymbolStatusType)
                {
                    e.Value = imageListStatus.Images["StatusNone"];
                }
                else if (DataGridRowCellsValues.SymbolStatusTypeEnum.referenced == cellsValues.SymbolStatusType)
                {
                    e.Value = imageListStatus.Images["StatusUsed"];
                    dataGridViewSymbols.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = "Symbol is referenced in the ECU application";
                }
                else if (DataGridRowCellsValues.SymbolStatusTypeEnum.referenced_filtered == cellsValues.SymbolStatusType)
                {
                    e.Value = imageListStatus.Images["StatusFiltered"];
                    dataGridViewSymbols.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = "Symbol is referenced in the ECU application, but is\nfiltered out or not available in the Configuration pane";
                }
                else
                {
                    e.Value = imageListStatus.Images["StatusNotUsed"];
                    dataGridViewSymbols.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = "No reference was found in the ECU application";
                }
            }
        }

        /// <summary>
        /// Set the sort icon in the DataGridView header cell.
        /// </summary>
        /// <param name="newSortColumn">The new sort column.</param>
        private void SetSortIcons(int newSortColumn)
        {
            // Clears the glyph on the previously sorted column when the sort moves to a different
            // one, then shows the current direction on the new column.
            DataGridViewColumn newSortedColumn = dataGridViewSymbols.Columns[newSortColumn];

            if (-1 != _previouslySortedColumn && _previouslySortedColumn != newSortColumn)
            {
                DataGridViewColumn oldSortedColumn = dataGridViewSymbols.Columns[_previouslySortedColumn];
                oldSortedColumn.HeaderCell.SortGlyphDirection = SortOrder.None;
            }

            if (columnSorter.OrderOfSort == SortOrder.Ascending)
            {
                newSortedColumn.HeaderCell.SortGlyphDirection = SortOrder.Ascending;
            }
            else
            {
                newSortedColumn.HeaderCell.SortGlyphDirection = SortOrder.Descending;
            }
            _previouslySortedColumn = newSortColumn;
        }

        /// <summary>
        /// Event raised by Form closing.
        /// </summary>
        private void BufferSearchDlg_FormClosing(object sender, FormClosingEventArgs e)
        {
            // While loading is still running, DialogResult is reset to None during closing.
            if (restartUpdate)
            {
                this.DialogResult = DialogResult.None;
            }
        }

        /// <summary>
        /// Event raised by buttonHelp.
        /// </summary>
        private void buttonHelp_Click(object sender, EventArgs e)
        {
            // The help topic is looked up by this form type's GUID string.
            OnlineHelp.OpenHelpID(this, this.GetType().GUID.ToString());
        }
        #endregion

        #region designer

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposing components also disposes the three timers, the tool tips and the image
            // list registered with it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the designer controls.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BufferSearchDlg));
            this.labelSearch = new Label();
            this.textBoxSearch = new TextBox();
            this.buttonSearch = new Button();
            this.buttonCancel = new Button();
            this.imageListStatus = new ImageList(this.components);
            this.buttonHelp = new Button();
            this.SuspendLayout();
            // 
            // labelSearch
            // 
            this.labelSearch.AutoSize = true;
            this.labelSearch.Location = new Point(12, 12);
            this.labelSearch.Name = "labelSearch";
            this.labelSearch.Size = new Size(66, 13);
            this.labelSearch.TabIndex = 2;
            this.labelSearch.Text = "Search filter:";
            // 
            // textBoxSearch
            // 
            this.textBoxSearch.Anchor = ((AnchorStyles.Top | AnchorStyles.Left)
                | AnchorStyles.Right);
            this.textBoxSearch.Location = new Point(84, 9);
            this.textBoxSearch.Name = "textBoxSearch";
            this.textBoxSearch.Size = new Size(320, 20);
            this.textBoxSearch.TabIndex = 1;
            this.textBoxSearch.TextChanged += new EventHandler(this.textBoxSearch_TextChanged);
            this.textBoxSearch.KeyDown += new KeyEventHandler(this.textBoxSearch_KeyDown);
            this.textBoxSearch.KeyPress += new KeyPressEventHandler(this.textBoxSearch_KeyPress);
            // 
            // buttonSearch
            // 
            this.buttonSearch.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.buttonSearch.Location = new Point(198, 386);
            this.buttonSearch.Name = "buttonSearch";
            this.buttonSearch.Size = new Size(62, 25);
            this.buttonSearch.TabIndex = 3;
            this.buttonSearch.Text = "Search";
            this.buttonSearch.UseVisualStyleBackColor = true;
            this.buttonSearch.Click += new EventHandler(this.buttonSearch_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(266, 386);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(62, 25);
            this.buttonCancel.TabIndex = 4;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // imageListStatus
            // 
            this.imageListStatus.ImageStream = ((ImageListStreamer)(resources.GetObject("imageListStatus.ImageStream")));
            this.imageListStatus.TransparentColor = Color.Transparent;
            this.imageListStatus.Images.SetKeyName(0, "StatusFiltered");
            this.imageListStatus.Images.SetKeyName(1, "StatusNone");
            this.imageListStatus.Images.SetKeyName(2, "StatusNotUsed");
            this.imageListStatus.Images.SetKeyName(3, "StatusUsed");
            // 
            // buttonHelp
            // 
            this.buttonHelp.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.buttonHelp.Location = new Point(334, 386);
            this.buttonHelp.Name = "buttonHelp";
            this.buttonHelp.Size = new Size(70, 25);
            this.buttonHelp.TabIndex = 5;
            this.buttonHelp.Text = "Help";
            this.buttonHelp.UseVisualStyleBackColor = true;
            this.buttonHelp.Click += new EventHandler(this.buttonHelp_Click);
            // 
            // BufferSearchDlg
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(413, 417);
            this.Controls.Add(this.buttonHelp);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonSearch);
            this.Controls.Add(this.textBoxSearch);
            this.Controls.Add(this.labelSearch);
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new Size(381, 451);
            this.Name = "BufferSearchDlg";
            this.ShowIcon = false;
            this.SizeGripStyle = SizeGripStyle.Show;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Search ...";
            this.FormClosing += new FormClosingEventHandler(this.BufferSearchDlg_FormClosing);
            this.VisibleChanged += new EventHandler(this.BufferSearchDlg_VisibleChanged);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        #region classes

        /// <summary>
        /// This class extends from DataGridView to enable DoubleBuffered property.
        /// </summary>
        internal class DoubleBufferedDataGridView : DataGridView
        {

            /// <summary>
            /// Initializes a new instance of the <see cref="DoubleBufferedDataGridView"/> class.
            /// </summary>
            public DoubleBufferedDataGridView()
            {
                // DoubleBuffered is a protected Control property, so a subclass is needed to set
                // it; it reduces flicker when the rows are rebuilt repeatedly during loading.
                this.DoubleBuffered = true;
            }
        }

        /// <summary>
        /// This class was add in order to implement sort algorithm for DataGridView according to MSDN.
        /// </summary>
        internal class DataGridViewColumnSorter : IComparer<DataGridRowCellsValues>
        {
            /// <summary>
            /// 0 sorts by name. Any other value sorts by status and then by name.
            /// </summary>
            public int ColumnToSort;
            public SortOrder OrderOfSort;
            /// <summary>
            /// Either a culture-aware comparer or a case-insensitive comparer, chosen once in the
            /// constructor.
            /// </summary>
            private System.Collections.IComparer ObjectCompare;

            /// <summary>
            /// Initializes a new instance of the <see cref="DataGridViewColumnSorter"/> class.
            /// </summary>
            /// <param name="columnIndex">The column to sort.</param>
            /// <param name="caseSensitive">The sort is case sensitive.</param>
            public DataGridViewColumnSorter(int columnIndex, bool? caseSensitive)
            {
                // Initialize the ColumnToSort.
                ColumnToSort = columnIndex;

                // Initialize the OrderOfSort.
                OrderOfSort = SortOrder.Ascending;

                // Initialize the comparer object.
                if (caseSensitive ?? false)
                {
                    // An explicit true gives a case-sensitive comparison in the current culture.
                    ObjectCompare = new System.Collections.Comparer(System.Globalization.CultureInfo.CurrentCulture);
                }
                else
                {
                    // Null or false gives a case-insensitive comparison.
                    ObjectCompare = new System.Collections.CaseInsensitiveComparer();
                }
            }

            /// <summary>
            /// Performs a comparison of two DataGridRowCellsValues obects.
            /// </summary>
            /// <param name="x">First object to be compared.</param>
            /// <param name="y">Second object to be compared.</param>
            /// <returns>The result of the comparison. "0" if equal,
            /// negative if 'x' is less than 'y' and positive if 'x' is
            /// greater than 'y'.</returns>
            public int Compare(DataGridRowCellsValues x, DataGridRowCellsValues y)
            {
                // The name result doubles as the tie-breaker in the status sort. For example,
                // sorting by status ascending puts a not_referenced "B" before a referenced "A",
                // and two referenced rows are then ordered by name.
                int compareResult = CompareItems(x.SymbolName, y.SymbolName);
                if (0 == ColumnToSort)
                {
                    return compareResult;
                }
                else
                {
                    int status1 = (int)(x.SymbolStatusType);
                    int status2 = (int)(y.SymbolStatusType);
                    int statusResult = CompareItems(status1, status2);
                    if (0 == statusResult)
                    {
                        return compareResult;
                    }
                    return statusResult;
                }
            }

            /// <summary>
            /// Performs a comparison of two strings.
            /// </summary>
            /// <param name="x">First object to be compared.</param>
            /// <param name="y">Second object to be compared.</param>
            /// <returns>The result of the comparison. "0" if equal,
            /// negative if 'x' is less than 'y' and positive if 'x' is
            /// greater than 'y'.</returns>
            private int CompareItems(string x, string y)
            {
                // Descending order simply negates the comparer's result.
                if (OrderOfSort == SortOrder.Ascending)
                {
                    // Compare the two string in ascending order.
                    return ObjectCompare.Compare(x, y);
                }
                else
                {
                    // Compare the two string in descending order.
                    return -ObjectCompare.Compare(x, y);
                }
            }

            /// <summary>
            /// Performs a comparison of two integers.
            /// </summary>
            /// <param name="x">First object to be compared.</param>
            /// <param name="y">Second object to be compared.</param>
            /// <returns>The result of the comparison. "0" if equal,
            /// negative if 'x' is less than 'y' and positive if 'x' is
            /// greater than 'y'.</returns>
            private int CompareItems(int x, int y)
            {
                // Explicit comparisons return -1, 0 or 1; descending order swaps the signs.
                if (OrderOfSort == SortOrder.Ascending)
                {
                    // Compare the two int in ascending order.
                    if (x < y)
                    {
                        return -1;
                    }
                    else if (x > y)
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    // Compare the two int in descending order.
                    if (x < y)
                    {
                        return 1;
                    }
                    else if (x > y)
                    {
                        return -1;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// This class is used by the Cache List.
        /// </summary>
        internal class DataGridRowCellsValues
        {
            /// <summary>
            /// The declaration order sets the status sort: ascending gives none, not_referenced,
            /// referenced, referenced_filtered.
            /// </summary>
            public enum SymbolStatusTypeEnum
            {
                none,
                not_referenced,
                referenced,
                referenced_filtered
            }

            /// <summary>
            /// Mutable, so UpdateGridView can set the status after the row object is constructed.
            /// </summary>
            private string symbolName;
            private SymbolStatusTypeEnum symbolStatusType;

            /// <summary>
            /// The Cache List object.
            /// </summary>
            public DataGridRowCellsValues(string name, SymbolStatusTypeEnum statusType)
            {
                this.symbolName = name;
                this.symbolStatusType = statusType;
            }

            /// <summary>
            /// SymbolName used by the Cache List Comparer.
            /// </summary>
            public string SymbolName
            {
                get
                {
                    return symbolName;
                }
                set
                {
                    symbolName = value;
                }
            }

            /// <summary>
            /// Symbol status used by the Cache List Comparer.
            /// </summary>
            public SymbolStatusTypeEnum SymbolStatusType
            {
                get
                {
                    return symbolStatusType;
                }
                set
                {
                    symbolStatusType = value;
                }
            }
        }
        #endregion
    }
}
