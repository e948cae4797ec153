/*
 * Hosts a configuration tree view tab and its behaviour: ImportConfig reads the control's XML
 * settings, and Load must come after it to build the tree through a helper object, fetch the data
 * accessors and register drag-and-drop, delete and insert functors with the tree's interpreter.
 * Drag-over and drop handlers turn configured functors of several shapes into predicates or
 * actions on a drop description, and ExtractDropOnInfo maps a drop position to a parent and a
 * follower object. When buffered search is configured, key and mouse handlers wrap the tree's
 * existing controllers. Typed characters build a search buffer shown in the tab label, a WinForms
 * timer delays the search dialog until typing pauses, and F3 or Shift+F3 walks the resulting
 * occurrences by rebuilding each hit's path and expanding the tree to it. The nested GUICommands
 * class builds context-menu items for inserting service calls and library objects, plus the
 * write-transaction functors behind them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Helpers.Helpers;
using TorneTec.Hbc.Data.Helpers.Misc;

using torneTec.Common.Foundation.BasicDataStructures.SimpleInterpreter;
using torneTec.Common.Foundation.BasicDataStructures.Containers;
using torneTec.Common.Foundation.BasicDataStructures.Enumerable;
using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.EIF.GUI.Base;
using torneTec.EIF.GUI.Definitions;
using torneTec.Common.Foundation.GUIDataStructures.GUISimpleInterpreter;
using torneTec.EIF.GUI.Definitions.Interfaces;
using torneTec.EIF.Messages.Definitions;
using torneTec.EIF.Messages.Definitions.Interfaces;

using torneTec.Common.Foundation.GUIInterfaces;
using torneTec.Common.Foundation.GUIDataStructures.Misc;
using torneTec.EIF.Dataobject.Definitions.SWModule;
using torneTec.Common.Foundation.GUIDataStructures.ViewController;
using torneTec.Common.Foundation.GUIDataStructures.CopyPasteHelper;
using torneTec.Common.Foundation.GUIDataStructures.Menus;

using torneTec.Common.Foundation.FundamentalTypes;

namespace torneTec.EIF.GUI.TreeViewControl
{
    public class TreeViewControl : IFConfigurationImporter, IFGUILibraryLoadControl, IFGUITreeViewSearch
    {
        private object baseObject;
        /// <summary>
        /// Container holding the Access instance under its type; every relation accessor in this
        /// class is requested with it, and the insert functors clone it to add an insert position.
        /// </summary>
        private Container handle;
        private Control parent;
        /// <summary>
        /// Paths of the configuration files named by Location elements, handed to the tree creation
        /// call in Load; rebuilt on every ImportConfig.
        /// </summary>
        List<string> configFiles;
        private string viewName;
        /// <summary>
        /// Lower-cased Position text from the configuration, or null when the element is absent;
        /// exposed through GetPosition.
        /// </summary>
        private string position;
        /// <summary>
        /// Depth passed to the tree creation call; Convert.ToInt32 in ImportConfig throws on
        /// non-numeric text.
        /// </summary>
        private int expandedLevel;

        /// <summary>
        /// switch (not set) => buffered search disabled
        /// switch (true) => case sensitive search
        /// switch (false) => case insensitive search
        /// </summary>
        private System.Boolean? searchCaseSensitive;

        /// <summary>
        /// Management access from the GUI library; set in Load, so every member that uses it works
        /// only after Load has run.
        /// </summary>
        private Access access;
        
        /// <summary>
        /// Attribute accessors fetched in Load. An entity-type name of null marks a group node
        /// throughout this class rather than a real entity.
        /// </summary>
        private IDataAccessor<string           > datEntityTypeName;
        private IDataAccessor<System.Boolean   > datIsMoveable;
        private IDataAccessor<System.Boolean   > datIsDeleted;
        private IDataAccessor<string           > datName;
        
        /// <summary>
        /// Relation accessors fetched in Load. The inverse relations are read with
        /// Children(...).FirstOrDefault() to step one level up the hierarchy.
        /// </summary>
        private IRelationAccessor relOccurrence;
        private IRelationAccessor relOccurrenceInverse;
        private IRelationAccessor relSWModuleInverse;
        private IRelationAccessor relApplicationInverse;
        private IRelationAccessor relApplicationToSWModuleInverse;
        private IRelationAccessor relDelete;

        private SimpleInterpreter sI;
        private IFGUILibrary ifGUILib;
        /// <summary>
        /// Filter list file named by FilterListFile; LoadFilterList reads it as soon as the element
        /// is met.
        /// </summary>
        private Location filterFile;
        /// <summary>
        /// WinForms timer whose Tick runs on the UI thread; each Start in this class is preceded by
        /// setting Interval to 1 or 500 ms.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Search state set by KeyDown and KeyPress and read by timer_Tick and GotoNode: goToNext
        /// and backwards select F3 navigation, openSearchDlg asks the next tick to show the search
        /// dialog.
        /// </summary>
        private bool goToNext;
        private bool openSearchDlg;
        private bool backwards;
        /// <summary>
        /// Hits returned by the search dialog; null after the dialog is cancelled, and GotoNode
        /// then finds nothing.
        /// </summary>
        private List<IObjectBase> occurrences;
        private IFMessages IFMsg;
        private IFMessagesProgress IFWait;
        /// <summary>
        /// Object most recently navigated to; its index in occurrences is the starting point for F3
        /// and Shift+F3, and it becomes null when navigation finds no hit.
        /// </summary>
        private IObjectBase curObject;
        /// <summary>
        /// Filter definitions keyed by display name. The same dictionary instance goes to the GUI
        /// library in Load, so filters read by ImportConfig must already be in it by then.
        /// </summary>
        private Dictionary<object, object> filterList = new Dictionary<object, object>();
        /// <summary>
        /// Text typed so far. Unless the search is case sensitive it is kept in upper case, and an
        /// empty buffer stops the timer and restores the tab label.
        /// </summary>
        private string searchBuffer = "";
        /// <summary>
        /// When true, the next GotoNode jumps to the first occurrence instead of stepping from
        /// curObject; set after each confirmed search dialog.
        /// </summary>
        private bool restartSearch = true;

        /// <summary>
        /// Stores the base object and prepares the search timer; the tree, accessors and
        /// interpreter functors only come into being in Load.
        /// </summary>
        public TreeViewControl(object baseObject)
        {
            this.baseObject = baseObject;

            // create timer for search
            timer = new Timer();

            // Initial value only; UpdateControlTitle and the Ctrl+F handler set the interval again
            // before each start.
            timer.Interval = 1000;
            timer.Tick += new EventHandler(timer_Tick);
        }

        /// <summary>
        /// Reads the control settings and must run before Load, which consumes viewName,
        /// configFiles, expandedLevel, searchCaseSensitive and the filter list. Only the first
        /// ControlConfiguration element found is used: the method returns after processing its
        /// children, and later locations are not opened. searchCaseSensitive and filterFile are not
        /// reset, so they keep earlier values when the new settings lack BufferedSearch or
        /// FilterListFile.
        /// </summary>
        public void ImportConfig(List<Location> locations)
        {
            this.configFiles = new List<string>();
            this.viewName = null;
            this.position = null;
            this.expandedLevel = 0;

            // Locations whose path does not contain ".xml" in any letter case are skipped without
            // being opened.
            foreach (Location location in locations)
            {
                // used file located ?
                if (location.GetLocation().ToLower().Contains(".xml"))
                {
                    // The reader is disposed when the using block ends, including on the early
                    // return below.
                    using (StreamReader reader = location.OpenStream(FileMode.Open))
                    {
                        XmlDocument document = new XmlDocument();
                        // With no resolver, Load does not fetch external DTDs or entities
                        // referenced by the file.
                        document.XmlResolver = null;

                        document.Load(reader);
                       
                        // The XPath matches ControlConfiguration elements at any depth below a
                        // torneTec/EIF chain.
                        foreach (XmlNode root in document.SelectNodes("//torneTec/EIF/ControlConfiguration"))
                        {
                            foreach (XmlNode node in root.ChildNodes)
                            {
                                switch (node.Name)
                                {
                                    case "ViewName":
                                        this.viewName = node.InnerText;
                                        break;
                                    case "Position":
                                        // Lower-cased here, so callers of GetPosition compare
                                        // against lower-case values.
                                        this.position = node.InnerText.ToLower();
                                        break;
                                    // Presence of this element turns buffered search on: any text
                                    // gives case-insensitive search and only the exact text
                                    // "CaseSensitive" gives case-sensitive search; Load installs
                                    // the search key handlers only when this flag has a value.
                                    case "BufferedSearch":
                                        this.searchCaseSensitive = false;
                                        if (node.InnerText == "CaseSensitive")
                                        {
                                            this.searchCaseSensitive = true;
                                        }
                                        break;
                                    case "Location":
                                        // Each Location element adds one entry, so the order of
                                        // elements is the order of configFiles.
                                        configFiles.Add(new Location(node.InnerText).GetFilePathAndName());
                                        break;
                                    case "ExpandedLevel":
                                        this.expandedLevel = Convert.ToInt32(node.InnerText);
                                        break;
                                    // The filter file is loaded at once, so a second
                                    // FilterListFile element adds its filters to the same
                                    // dictionary; display names already present are kept.
                                    case "FilterListFile":
                                        filterFile = new Location(node.InnerText);
                                        // Load Filter
                                        this.LoadFilterList();
                                        break;
                                    default:
                                        break;
                                }
                            }
                            // Ends the import after the first matching configuration block, even
                            // if later locations hold others.
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the lower-cased Position value, or null before ImportConfig or when the element
        /// was missing.
        /// </summary>
        public string GetPosition()
        {
            return position;
        }

        /// <summary>
        /// Builds the tree control for the parent tab control and returns it; the configured view
        /// name is passed out. parent is kept because the search code later casts it to
        /// CustomTabCtrl to reach the visible page and its label, so the search works only when
        /// parent is that type.
        /// </summary>
        public Control Load(Control parent, out string viewName)
        {
            this.parent = parent;
            // Collaborators are created by name through the framework's object factory and then
            // queried for the interfaces used here.
            Object oExtendedTreeViewHelper = Object.CreateObject<Object>("torneTec.EIF.ExtendedTreeViewHelper");
            IFGUIExtendedTreeCreateControl iFGUIExtendedTreeCreateControl = Object.GetInterface<IFGUIExtendedTreeCreateControl>(oExtendedTreeViewHelper);
            Object oGuiConfiguration = Object.CreateObject<Object>("torneTec.EIF.GuiConfiguration");
            
            // get messages and waiting interface
            Object applRoot = Object.CreateObject<Object>("torneTec.EIF.ApplRoot");
            this.IFMsg = Object.GetInterface<IFMessages>(applRoot);
            this.IFWait = Object.GetInterface<IFMessagesProgress>(applRoot);

            // The filter dictionary filled by ImportConfig is handed over here; filters added to
            // it later reach the library only if it keeps the same instance.
            this.ifGUILib = Object.GetInterface<IFGUILibrary>(oGuiConfiguration);
            ifGUILib.SetFilters(this.filterList);

            // The out parameter carries the configured view name, which is null when ImportConfig
            // found no ViewName element.
            viewName = this.viewName;

            // The handle carries the Access instance for the relation accessors fetched next.
            access = ifGUILib.GetManagementAccess() as Access;
            handle = new Container("", "");
            handle.Add(typeof(Access), access);

            // Accessor lookups need access, so they happen here and not in the constructor; all
            // members that use these fields depend on Load having run.
            relOccurrence = access.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_Occurrence", handle);
            relOccurrenceInverse = access.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_OccurrenceInverse", handle);
            relSWModuleInverse = access.DataAspect.GetRelationAccessor("torneTec_EIF_SWModuleInverse", handle);
            relApplicationInverse = access.DataAspect.GetRelationAccessor("torneTec_EIF_ApplicationInverse", handle);
            relApplicationToSWModuleInverse = access.DataAspect.GetRelationAccessor("torneTec_EIF_SWModuleInverse", handle);

            datEntityTypeName = access.DataAspect.GetDataAccessor<string>("EntityTypeName");
            datName = access.DataAspect.GetDataAccessor<string>("Name");
            datIsDeleted = access.DataAspect.GetDataAccessor<System.Boolean>("IsDeleted");
            datIsMoveable = access.DataAspect.GetDataAccessor<System.Boolean>("IsMoveable");
            relDelete = access.DataAspect.GetRelationAccessor("torneTec_EIF_GUIHandler_Delete", handle);
            
            // Key builder handed to the tree: for a group node it returns "group_" plus the
            // lower-cased entity type of the group's first child (a group whose first child has
            // type "A_B" gives "group_a_b"). Non-group objects, empty groups and any exception
            // give null.
            Func<object, string> groupKeyBuilder = group =>
                {
                    IObjectBase ob = group as IObjectBase;
                    try
                    {
                        // Groups are recognised by the runtime type name starting with "Group",
                        // not by the entity-type attribute.
                        if (ob.GetType().Name.StartsWith("Group"))
                        {
                            Group<object> g = ob as Group<object>;
                            IObjectBase realObject = g.Children.FirstOrDefault();
                            if (realObject != null)
                                return "group_" + datEntityTypeName.GetValue(realObject).ToLower();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    return null;
                };
            
            // create an empty UI Handler instance
            object interpreter;
            // The helper creates the tree control and returns its interpreter through the out
            // parameter; the interpreter receives the functor registrations below.
            torneTec.Common.TreeView.TreeView<IObjectBase> theTabPage =  // the actual tab page = c# control
                (torneTec.Common.TreeView.TreeView<IObjectBase>)iFGUIExtendedTreeCreateControl.Create(viewName, "MainGUI.AddDefaultBrowserTabs", configFiles, groupKeyBuilder, expandedLevel, out interpreter, this.parent.ClientSize.Width - 20);
            this.sI = interpreter as SimpleInterpreter;

            // The drag-over and drop commands are registered for IObjectBase, the element type of
            // the tree.
            sI.AddInterpreterFunctor("DragOverEffectFunctorInConfigurationView", this.InterpretDragOverEffectFunctorInConfigurationViewCommand<IObjectBase>(sI));
            sI.AddInterpreterFunctor("DragDropEffectFunctorInConfigurationView", this.InterpretDragDropEffectFunctorInConfigurationViewCommand<IObjectBase>(sI));

            // Delete visibility and delete action commands; both work on selected paths, where the
            // first element is the selected object and later elements are its ancestors.
            sI.AddInterpreterFunctor("GetDeleteVisibilityFunctor", InterpretGetDeleteVisibilityFunctorCommand(sI));
            sI.AddInterpreterFunctor("GetDeleteApplyFunctor", InterpretGetDeleteApplyFunctorCommand(sI));

            // GUICommands gets this instance so its commands can reach access, handle, datName and
            // the path helpers.
            GUICommands commands = new GUICommands("TreeViewCtrl", sI, this);
            sI.AddInterpreterFunctor("TreeViewAddServiceCallsMenuItem", commands.InterpretTreeViewAddServiceCallsMenuItemCommand());
            sI.AddInterpreterFunctor("GetInsertServiceApplyFunctor", commands.InterpretGetInsertServiceApplyFunctorCommand());
            sI.AddInterpreterFunctor("GetInsertServicesAllApplyFunctor", commands.InterpretGetInsertServicesAllApplyFunctorCommand());

            sI.AddInterpreterFunctor("TreeViewAddToConfigurationMenuItem", commands.InterpretTreeViewAddToConfigurationMenuItemCommand());
            sI.AddInterpreterFunctor("GetInsertIntoConfigurationApplyFunctor", commands.InterpretGetInsertIntoConfigurationApplyFunctorCommand());

            // Search handlers are installed only when ImportConfig saw a BufferedSearch element;
            // otherwise the tree keeps its original key and mouse controllers.
            if (searchCaseSensitive.HasValue)
            {
                var dvcKey = theTabPage.ViewControllerKey;
                var dvcMouse = theTabPage.ViewControllerMouse;

                // The previous key controller is captured and called after this control's own
                // handler, so existing key behaviour still runs. KeyUp is only passed on.
                theTabPage.ViewControllerKey = new SimpleViewControllerKey
                                               {
                                                   KeyDownFunctor = (sender, eA) =>
                                                                        {
                                                                            this.KeyDown(sender, eA.OriginalEventArgs as KeyEventArgs);
                                                                            if (dvcKey != null)
                                                                            {
                                                                                dvcKey.KeyDown(sender, eA);
                                                                            }
                                                                        },
                                                   KeyPressFunctor = (sender, eA) =>
                                                                         {
                                                                             this.KeyPress(sender,
                                                                                           eA.OriginalEventArgs as KeyPressEventArgs);
                                                                             if (dvcKey != null)
                                                                             {
                                                                                 dvcKey.KeyPress(sender, eA);
                                                                             }
                                                                         },
                                                   KeyUpFunctor = (sender, eA) =>
                                                                      {
                                                                          if (dvcKey != null)
                                                                          {
                                                                              dvcKey.KeyUp(sender, eA);
                                                                          }
                                                                      }
                                               };

                // Mouse handling wraps the previous mouse controller the same way. MouseDown
                // focuses the sending control first so later key presses reach the search
                // handlers; MouseUp calls the empty local handler, and MouseMove is only passed
                // on.
                theTabPage.ViewControllerMouse = new SimpleViewControllerMouse
                                                 {
                                                     MouseUpFunctor = (sender, eA) =>
                                                                          {
                                                                              MouseUp(sender,
                                                                                      eA.OriginalEventArgs as
                                                                                      MouseEventArgs);
                                                                              if (dvcMouse != null)
                                                                              {
                                                                                  dvcMouse.MouseUp(sender, eA);
                                                                              }
                                                                          },
                                                     MouseDownFunctor = (sender, eA) =>
                                                                            {
                                                                                (sender as Control).Focus();
                                                                                if (dvcMouse != null)
                                                                                {
                                                                                    dvcMouse.MouseDown(sender, eA);
                                                                                }
                                                                            },
                                                     MouseMoveFunctor = (sender, eA) =>
                                                                            {
                                                                                if (dvcMouse != null)
                                                                                {
                                                                                    dvcMouse.MouseMove(sender, eA);
                                                                                }
                                                                            }
                                                 };
            }

            // Invokes a method named "Reset" on the new tree through AdditionalControlData before
            // it is returned.
            AdditionalControlData.CallMethod(theTabPage, "Reset", null);

            // return final control to TabControl
            return theTabPage;
        }

        /// <summary>
        /// Empties the search buffer; UpdateControlTitle then stops the timer and restores the
        /// original tab label.
        /// </summary>
        public void ClearSearchBuffer()
        {
            searchBuffer = "";
            UpdateControlTitle();
        }

        /// <summary>
        /// Builds the drag-over command. Its XML children are interpreted once: a child with role
        /// RelevantElementFunctor or DropOnDescriptionFunctor supplies the drop description, and
        /// any other child that names a drag-drop effect supplies the can-drop predicate for that
        /// effect. The returned handler runs on each drag-over event and sets the event's Effect to
        /// the wanted effect only when that effect's predicate accepts the dragged data.
        /// </summary>
        private DocumentedCommand InterpretDragOverEffectFunctorInConfigurationViewCommand<T>(SimpleInterpreter sI)
        {
            DocumentedCommand res =
                new DocumentedCommand("Call functors based on DragDropEffect ... custom implementation for filtered tree");
            res.AddRole<Functor<object, ViewControllerEventArgs, IDropOnDescription<T>>>("RelevantElementFunctor", "Use role 'DropOnDescriptionFunctor' instead");
            res.AddRole<Functor<object, ViewControllerEventArgs, IDropOnDescription<T>>>("DropOnDescriptionFunctor", "Functor to calculate IDropOnDescription instance");
            res.AddRole<Functor<IDropOnDescription<T>, IReadSet<T>, bool>>("EffectFunctor", "Functor called for the effect specified by attribute 'Effect'");
            res.SetReturn<VoidFunctor<object, ViewControllerEventArgs>>("Functor that determines IDropOnDescription dOD and then calls the adequate functors for the effect in dOD");
            res.AddIndex("DragDrop", "DragDropEffect", "Drag over", "IDropOnDescription");

            // Runs once per command node when the interpreter evaluates it, not per drag event.
            res.CommandFunctor = node =>
            {
                Functor<object, ViewControllerEventArgs, IDropOnDescription<T>> dropOnDescFunctor = null;

                ExtendedDictionary<DragDropEffects, Functor<IDropOnDescription<T>, IReadSet<T>, bool>> resultOD =
                    new ExtendedDictionary<DragDropEffects, Functor<IDropOnDescription<T>, IReadSet<T>, bool>>();

                // Each child is interpreted before its role is read, so children that end up
                // ignored are still evaluated.
                foreach (XmlNode child in node.ChildNodes)
                {
                    object obj = sI.Interpret(child);
                    string role = sI.GetRoleAttribute(child);

                    switch (role)
                    {
                        case "RelevantElementFunctor":
                        case "DropOnDescriptionFunctor":
                            dropOnDescFunctor = DragDropFunctors.GetAsDropOnDescriptionFunctor<T>(obj);
                            break;
                        default:
                            DragDropEffects effect;
                            // Children without a readable effect are skipped; a later child with
                            // the same effect replaces the earlier predicate.
                            if (!DragDropFunctors.TryGetDragDropEffect(sI, child, out effect))
                            {
                                break;
                            }

                            Functor<IDropOnDescription<T>, IReadSet<T>, bool> dr = GetAsCanDropFunctor<T>(obj);
                            if (dr != null)
                            {
                                // Functors that GetAsCanDropFunctor cannot adapt are not stored
                                // for their effect.
                                resultOD[effect] = dr;
                            }
                            break;
                    }
                }

                // Per-event handler: it reads the effect the user asks for, the dragged data and
                // the drop description, and asks the stored predicate whether dropping is allowed.
                VoidFunctor<object, ViewControllerEventArgs> result = delegate(object sender, ViewControllerEventArgs eA)
                {
                    DragEventArgs eventArgs = eA.OriginalEventArgs as DragEventArgs;
                    if (eventArgs == null)
                    {
                        return;
                    }
                    // Reset first so every early return below leaves the drag showing that no drop
                    // is possible.
                    eventArgs.Effect = System.Windows.Forms.DragDropEffects.None;

                    DragDropEffects effects = DragDropFunctors.UserWantedDropEffect(sender, eA);

                    // A null result here, meaning no predicate for this effect, keeps the effect
                    // at None.
                    Functor<IDropOnDescription<T>, IReadSet<T>, bool> canDropF = resultOD[effects];
                    if (canDropF == null)
                    {
                        return;
                    }

                    // Passing null for the conversion makes GetRelevantReadSet fall back to the
                    // standard conversions; the set is null when the drag carries no data in the
                    // expected format.
                    IReadSet<T> data = GetRelevantReadSet<T>(sender, eventArgs.Data, null);

                    IDropOnDescription<T> dropOnDesc;
                    // Without a configured description functor, a default description is built
                    // from the additional data attached to the sender control.
                    if (dropOnDescFunctor != null)
                    {
                        dropOnDesc = dropOnDescFunctor.Invoke(sender, eA);
                    }
                    else
                    {
                        DropOnDescription<T> defaultDropOnDesc = new DropOnDescription<T>();
                        defaultDropOnDesc.SetAddtionalValueProperty(AdditionalControlData.GetAdditionalDataAsProperty(sender as Control));
                        dropOnDesc = defaultDropOnDesc;
                    }

                    // A null description also refuses the drop.
                    if (dropOnDesc != null && canDropF(dropOnDesc, data))
                    {
                        eventArgs.Effect = effects;
                    }
                };

                return result;
            };


            return res;
        }
        /// <summary>
        /// Adapts a configured object to a can-drop predicate taking a drop description and the
        /// dragged set. Shapes are tried in a fixed order: the exact predicate type, a
        /// parent/follower/set functor, a drop-target/set functor, a set-only functor, an
        /// enumerable functor and a boxed bool constant. The first match wins, and null means the
        /// object is ignored.
        /// </summary>
        private Functor<IDropOnDescription<T>, IReadSet<T>, bool> GetAsCanDropFunctor<T>(object obj)
        {
            if (obj == null)
            { return null; }

            Functor<IDropOnDescription<T>, IReadSet<T>, bool> result = obj as Functor<IDropOnDescription<T>, IReadSet<T>, bool>;
            if (result != null)
                return result;

            // Parent/follower form: each dragged item is mapped separately and checked as a
            // one-element set. All checks must pass, and an item whose drop info cannot be
            // extracted makes the whole result false; an empty set gives true.
            Functor<T, T, IReadSet<T>, bool> parentFollowerFunc = obj as Functor<T, T, IReadSet<T>, bool>;
            if (parentFollowerFunc != null)
            {
                return delegate(IDropOnDescription<T> dOD, IReadSet<T> rS)
                {
                    T parentValue;
                    T followerValue;
                    bool res = true;

                    foreach (T t in rS)
                    {
                        // Extraction depends on the dragged item itself because movable objects
                        // and software modules are placed differently.
                        if (this.ExtractDropOnInfo(dOD, t, out parentValue, out followerValue))
                        {
                            Set<T> single = new Set<T>();
                            single.Add(t);
                            res &= parentFollowerFunc(parentValue, followerValue, single);
                        }
                        else
                        {
                            res = false;
                        }
                    }

                    return res;
                };
            }

            // Drop-target form: the functor receives whatever HasDropOn writes out, including a
            // default value when there is no target.
            Functor<T, IReadSet<T>, bool> dropOnFunc = obj as Functor<T, IReadSet<T>, bool>;
            if (dropOnFunc != null)
            {
                return delegate(IDropOnDescription<T> dOD, IReadSet<T> rS)
                {
                    T dropOnValue;
                    // The boolean result of HasDropOn is ignored; only the out value is passed on.
                    dOD.HasDropOn(out dropOnValue);
                    return dropOnFunc(dropOnValue, rS);
                };
            }

            Functor<IReadSet<T>, bool> setFunc = obj as Functor<IReadSet<T>, bool>;
            if (setFunc != null)
            {
                return delegate(IDropOnDescription<T> dOD, IReadSet<T> rS)
                {
                    return setFunc(rS);
                };
            }

            Functor<IEnumerable<T>, bool> enumerableFunc = obj as Functor<IEnumerable<T>, bool>;
            if (enumerableFunc != null)
            {
                return delegate(IDropOnDescription<T> dOD, IReadSet<T> rS)
                {
                    return enumerableFunc(rS);
                };
            }

            // A constant in the configuration, for example a bool value of false, yields a
            // predicate that always gives that value regardless of target and data.
            if (obj.GetType() == typeof(bool))
            {
                bool b = (bool)obj;

                return delegate { return b; };
            }
            return null;
        }

        /// <summary>
        /// Resolves a group node whose first child has the SWModule entity type to the application
        /// owning that child. With the vertical flag unknown the application replaces dropOnValue;
        /// otherwise it is written to dropOnValueParent. The ref target is written even when no
        /// application is found, and the method returns true only when one was found. dropOnValue
        /// must be a Group&lt;object&gt;.
        /// </summary>
        private bool GetRealParentOfGroup<T>(ref T dropOnValue, ref T dropOnValueParent, Bool3 vertical)
        {
            Group<object> group = (object)dropOnValue as Group<object>;
            IObjectBase firstChild = group.Children.FirstOrDefault();
            if (firstChild != null && datEntityTypeName.GetValue(firstChild) == "torneTec_EIF_SWModule")
            {
                IObjectBase application = relApplicationToSWModuleInverse.Children(firstChild).FirstOrDefault();
                // Unknown orientation means the drop lands on the group itself, so the group is
                // swapped for its application.
                if (vertical.IsUnknown)
                {
                    dropOnValue = (T)(object)application;
                }
                else
                {
                    dropOnValueParent = (T)(object)application;
                }
                if (application != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns a drop description and one dragged item into the parent and follower used for
        /// insertion. With vertical true the parent is the alternative parent and the follower is
        /// the target; with vertical unknown the target itself is the parent and there is no
        /// follower; with vertical false the parent is the alternative parent and the follower is
        /// the next sibling. It returns false only for the software-module cases that cannot be
        /// resolved; without any drop target both outputs are default and it still returns true.
        /// </summary>
        private bool ExtractDropOnInfo<T>(IDropOnDescription<T> dOD, T draggedValue, out T parent, out T follower)
        {

            T initialParent;
            T leaf;

            initialParent = default(T);
            Bool3 isVertical = Bool3.Unknown;
            Bool3 isBefore = Bool3.Unknown;

            // HasDropOn supplies the target plus the before and vertical flags; only the vertical
            // flag is used below.
            if (dOD.HasDropOn(out initialParent, ref isBefore, ref isVertical))
            {
                T alternativeParent = default(T);
                IEnumerable<T> allParents;
                // The second entry of ParentsOfValue is taken as the default alternative parent;
                // AccessIndex gives default(T) when there is no second entry.
                if (dOD.HasAdditionalValue<IEnumerable<T>>("ParentsOfValue", out allParents))
                {
                    alternativeParent = allParents.AccessIndex(1, default(T));
                }

                // A read transaction covers the attribute and relation reads below; every return
                // inside this branch ends it first.
                IAccessTransaction localTransaction = access.TransactionAspect.StartReadTransaction();

                bool canMove = false;
                // Movable items need no special checks; their parent is recomputed from the
                // occurrence relation further down.
                if (datIsMoveable.GetValue((IObjectBase)(object)draggedValue))
                {
                    canMove = true;
                }
                else
                    // Was there a D+D on the group? 
                    if (string.IsNullOrEmpty(datEntityTypeName.GetValue((IObjectBase)(object)initialParent)) &&
                        datEntityTypeName.GetValue((IObjectBase)(object)draggedValue) == "torneTec_EIF_SWModule")
                {
                    // A non-movable software module dropped on a group is accepted only as a plain
                    // drop (vertical unknown), and only when the group resolves to an application,
                    // which then becomes the target.
                    if (isVertical != Bool3.Unknown || !GetRealParentOfGroup(ref initialParent, ref alternativeParent, isVertical))
                    {
                        access.TransactionAspect.EndReadTransaction(localTransaction);
                        parent = default(T);
                        follower = default(T);
                        return false;
                    }
                }
                else
                    if (datEntityTypeName.GetValue((IObjectBase)(object)initialParent) == "torneTec_EIF_SWModule")
                    {
                        // Next to another software module, a positioned drop (vertical known)
                        // needs the alternative parent to resolve as a module group to its
                        // application; a plain drop onto the module passes without this check.
                        if (isVertical != Bool3.Unknown && !GetRealParentOfGroup(ref alternativeParent, ref alternativeParent, isVertical))
                        {
                            access.TransactionAspect.EndReadTransaction(localTransaction);
                            parent = default(T);
                            follower = default(T);
                            return false;
                        }
                    }
                // The target, possibly replaced by an application above, is the leaf from here on.
                leaf = initialParent;
                if (canMove)
                {
                    // For movable items the occurrence holding the leaf, if any, becomes the
                    // parent, so ParentsOfValue is overridden by the data relation.
                    IObjectBase curOc = relOccurrenceInverse.Children((IObjectBase)(object)leaf).FirstOrDefault();
                    if (curOc != null && datEntityTypeName.GetValue(curOc) == "torneTec_EIF_SWModule_Occurrence")
                        alternativeParent = (T)(object)curOc;
                }

                // Vertical true: insert in front of the leaf inside its parent, so the leaf itself
                // is the follower.
                if (isVertical.IsTrue)
                {
                    parent = alternativeParent;
                    follower = leaf;
                }
                else if (isVertical.IsUnknown)
                {
                    // Vertical unknown: the drop goes into the leaf, appended without a follower.
                    parent = leaf;
                    follower = default(T);
                }
                else
                {
                    // Vertical false: the follower starts as the FollowerValue supplied with the
                    // description.
                    parent = alternativeParent;
                    dOD.HasAdditionalValue<T>("FollowerValue", out follower);
                    // let's see if the followerNode can be automatically determined from where the mouse is actually pointing to
                    if (parent != null)
                    {
                        // For movable items the follower is recomputed as the child that comes
                        // after the leaf in the parent's occurrence list, for example children [a,
                        // b, c] with leaf b give c, while leaf c or a leaf that is not found gives
                        // default, meaning append at the end.
                        if (canMove)
                        {
                            follower = default(T);

                            bool found = false;
                            // Children are compared by reference with the leaf.
                            foreach (IObjectBase c in relOccurrence.Children((IObjectBase)(object)parent))
                            {
                                if (found)
                                {
                                    follower = (T)(object)c;
                                    break;
                                }
                                if ((object)c == (object)leaf)
                                {
                                    found = true;
                                }
                            }
                        }
                    }
                }

                // Ends the read transaction on the success path.
                access.TransactionAspect.EndReadTransaction(localTransaction);
                return true;
            }
            // Without a drop target both outputs are default and true is still returned, so
            // callers treat this case as successful.
            parent = default(T);
            follower = default(T);
            return true;
        }

        /// <summary>
        /// Reads the dragged data in CopyPasteHelper's default format and converts it to a typed
        /// set. The explicit conversion comes first, then the standard conversions, and only
        /// without both a plain cast; a missing or non-matching payload yields null. Both callers
        /// in this class pass null as conversion.
        /// </summary>
        private IReadSet<T> GetRelevantReadSet<T>(object sender, IDataObject dO,
                                                    Functor<object, object, IReadSet<T>> conversion)
        {
            // Only this data format is read; drags that carry other formats produce null.
            object alienData = dO.GetData(CopyPasteHelper.DefaultdSPACEFormatName);

            // empty ?
            if (alienData == null)
                return null;

            // external conversion defined
            if (conversion != null)
                return conversion(sender, alienData);

            // check for default conversions
            DragDropFunctors.IConversion conversionObj = DragDropFunctors.StandardConversions;
            // Once standard conversions are set, the direct cast below is never reached.
            if (conversionObj != null)
                return conversionObj.ConvertFrom<T>(sender, alienData);

            // Yields null when the payload is not already a set of T.
            return (alienData as IReadSet<T>);
        }

        /// <summary>
        /// Builds the drop command, the counterpart of the drag-over command: children with an
        /// effect supply actions, and all actions registered for an effect run in order when a drop
        /// with that effect happens. The effect is taken from the drop event itself, which holds
        /// the value chosen during drag-over.
        /// </summary>
        private DocumentedCommand InterpretDragDropEffectFunctorInConfigurationViewCommand<T>(SimpleInterpreter sI)
        {
            DocumentedCommand res =
                new DocumentedCommand("Return functor that calls other functors based on the DragDropEffect ... custom implementation for filtered tree");
            res.AddRole<Functor<object, ViewControllerEventArgs, IDropOnDescription<T>>>("RelevantElementFunctor", "Use role 'DropOnDescriptionFunctor' instead");
            res.AddRole<Functor<object, ViewControllerEventArgs, IDropOnDescription<T>>>("DropOnDescriptionFunctor", "Functor to calculate IDropOnDescription instance");

            res.AddRole<VoidFunctor<IDropOnDescription<T>, IReadSet<T>>>("EffectFunctor", "Functor called for the effect specified by attribute 'Effect'");
            res.SetReturn<VoidFunctor<object, ViewControllerEventArgs>>("Functor that determines IDropOnDescription dOD and then calls the adequate functors for the effect in dOD");
            res.AddIndex("DragDrop", "DragDropEffect", "Drop on", "IDropOnDescription");

            res.CommandFunctor = node =>
            {
                // Each effect maps to a list of actions so that several children can react to the
                // same effect.
                ExtendedDictionary<DragDropEffects, IList<VoidFunctor<IDropOnDescription<T>, IReadSet<T>>>> resultOD =
                    new ExtendedDictionary<DragDropEffects, IList<VoidFunctor<IDropOnDescription<T>, IReadSet<T>>>>();
                // Missing effects produce a fresh empty list; keeping the computed value means the
                // list created on first access is the one later Add calls fill, and an effect
                // without actions simply runs nothing.
                resultOD.SetDefaultFunction(b => new List<VoidFunctor<IDropOnDescription<T>, IReadSet<T>>>());
                resultOD.CacheCaculatedValue = true;

                Functor<object, ViewControllerEventArgs, IDropOnDescription<T>> dropOnDescFunctor = null;

                foreach (XmlNode child in node.ChildNodes)
                {
                    object obj = sI.Interpret(child);
                    string role = sI.GetRoleAttribute(child);

                    switch (role)
                    {
                        case "RelevantElementFunctor":
                        case "DropOnDescriptionFunctor":
                            dropOnDescFunctor = DragDropFunctors.GetAsDropOnDescriptionFunctor<T>(obj);
                            break;
                        default:
                            DragDropEffects effect;
                            if (!DragDropFunctors.TryGetDragDropEffect(sI, child, out effect))
                            {
                                break;
                            }

                            VoidFunctor<IDropOnDescription<T>, IReadSet<T>> dr = GetAsDropOnFunctor<T>(obj);
                            if (dr != null)
                            {
                                // Children whose object GetAsDropOnFunctor cannot adapt add
                                // nothing.
                                resultOD[effect].Add(dr);
                            }
                            break;
                    }
                }

                VoidFunctor<object, ViewControllerEventArgs> result = delegate(object sender, ViewControllerEventArgs eA)
                {
                    DragEventArgs eventArgs = eA.OriginalEventArgs as DragEventArgs;
                    if (eventArgs == null)
                    {
                        return;
                    }

                    // Looked up with the effect on the event, which the drag-over handler set to
                    // the accepted effect or None.
                    IList<VoidFunctor<IDropOnDescription<T>, IReadSet<T>>> dropF = resultOD[eventArgs.Effect];

                    IReadSet<T> data = GetRelevantReadSet<T>(sender, eventArgs.Data, null);

                    IDropOnDescription<T> dropOnDesc;
                    if (dropOnDescFunctor != null)
                    {
                        dropOnDesc = dropOnDescFunctor.Invoke(sender, eA);
                    }
                    else
                    {
                        DropOnDescription<T> defaultDropOnDesc = new DropOnDescription<T>();
                        defaultDropOnDesc.SetAddtionalValueProperty(AdditionalControlData.GetAdditionalDataAsProperty(sender as Control));
                        dropOnDesc = defaultDropOnDesc;
                    }

                    // Actions run in XML order with the same description and data; a null data set
                    // is passed through unchanged.
                    foreach (VoidFunctor<IDropOnDescription<T>, IReadSet<T>> drop in dropF)
                    {
                        drop(dropOnDesc, data);
                    }
                };

                return result;
            };


            return res;
        }
        /// <summary>
        /// Adapts a configured object to a drop action, testing the same shapes as
        /// GetAsCanDropFunctor except the bool constant. The first matching shape wins, and null
        /// means the object is ignored.
        /// </summary>
        private VoidFunctor<IDropOnDescription<T>, IReadSet<T>> GetAsDropOnFunctor<T>(object obj)
        {
            VoidFunctor<IDropOnDescription<T>, IReadSet<T>> result;

            result = obj as VoidFunctor<IDropOnDescription<T>, IReadSet<T>>;
            if (result != null)
                return result;

            // Parent/follower form: drop info is extracted for every dragged item, but only the
            // parent and follower of the last item reach the functor, together with the whole set.
            VoidFunctor<T, T, IReadSet<T>> parentFollowerFunc = obj as VoidFunctor<T, T, IReadSet<T>>;
            if (parentFollowerFunc != null)
            {
                return delegate(IDropOnDescription<T> dOD, IReadSet<T> rS)
                {
                    T parentValue = default(T);
                    T followerValue = default(T);
                    bool allExtracted = true;

                    // An empty set leaves parent and follower at default and still calls the
                    // functor, because allExtracted stays true.
                    foreach (T t in rS)
                    {
                        if (!this.ExtractDropOnInfo(dOD, t,
                                                    out parentValue, out followerValue))
                        {
                            allExtracted = false;
                        }
                    }

                    // A single failed extraction cancels the action for the whole set.
                    if (allExtracted)
                    {
                        parentFollowerFunc(parentValue, followerValue, rS);
                    }
                };
            }

            // Drop-target form: receives the out value of HasDropOn, default when there is no
            // target.
            VoidFunctor<T, IReadSet<T>> dropOnFunc = obj as VoidFunctor<T, IReadSet<T>>;
            if (dropOnFunc != null)
            {
                return delegate(IDropOnDescription<T> dOD, IReadSet<T> rS)
                {
                    T dropOnValue;
                    dOD.HasDropOn(out dropOnValue);
                    dropOnFunc(dropOnValue, rS);
                };
            }

            VoidFunctor<IReadSet<T>> setFunc = obj as VoidFunctor<IReadSet<T>>;
            if (setFunc != null)
            {
                return delegate(IDropOnDescription<T> dOD, IReadSet<T> rS)
                {
                    setFunc(rS);
                };
            }

            VoidFunctor<IEnumerable<T>> enumerableFunc = obj as VoidFunctor<IEnumerable<T>>;
            if (enumerableFunc != null)
            {
                return delegate(IDropOnDescription<T> dOD, IReadSet<T> rS)
                {
                    enumerableFunc(rS);
                };
            }

            return null;
        }

        /// <summary>
        /// Builds the command that decides whether the delete menu entry shows. Its predicate
        /// returns False for an empty selection or a selected node that is not an entity, Unknown
        /// when the delete relation refuses any pair, and True otherwise. It stops at the first
        /// path that decides the result, so later paths are not checked.
        /// </summary>
        private DocumentedCommand InterpretGetDeleteVisibilityFunctorCommand(SimpleInterpreter sI)
        {
            DocumentedCommand result = new DocumentedCommand("Return the functor that decides to show the delete menu.");
            result.AddAttribute<string>("Role", "role of the functor");
            result.SetReturn<Functor<IEnumerable<IEnumerable<IObjectBase>>, Bool3>>("Functor that validation to show or not the menu.");

            result.CommandFunctor = (node) =>
            {
                // Each inner sequence is one selected path: the selected object first, followed by
                // its tree ancestors.
                Functor<IEnumerable<IEnumerable<IObjectBase>>, Bool3> res = selectedNodes =>
                {
                    // Empty selection hides the entry.
                    if (!selectedNodes.Any())
                    {
                        return Bool3.False;
                    }

                    using (TransactionHelper.CreateReadTransaction(access))
                    {
                        // Go through all the selected paths
                        foreach (IEnumerable<IObjectBase> path in selectedNodes)
                        {
                            // Empty paths are skipped and do not affect the result.
                            List<IObjectBase> nodeList = path.ToList();
                            if (nodeList.Count > 0)
                            {
                                // A null entity type means a group node, which the delete relation
                                // does not handle.
                                IObjectBase currentObject = nodeList[0];

                                // Not a entity type
                                if (datEntityTypeName.GetValue(currentObject) == null)
                                    return Bool3.False;

                                // The parent passed to CanRemove is the nearest ancestor that is
                                // an entity, so group nodes between them are skipped.
                                IObjectBase parentObject = GetParentFromPath(nodeList);

                                // Unknown rather than False is returned when removal is refused.
                                if (!relDelete.CanRemove(currentObject, parentObject).Succeeded)
                                {
                                    return Bool3.Unknown;
                                }
                            }
                        }
                    }

                    return Bool3.True;
                };

                return res;
            };

            return result;
        }
        /// <summary>
        /// Builds the command whose action deletes the selected objects after a confirmation box,
        /// inside one named write transaction with a progress display. Each path removes its first
        /// object from its nearest entity ancestor through the delete relation.
        /// </summary>
        private DocumentedCommand InterpretGetDeleteApplyFunctorCommand(SimpleInterpreter sI)
        {
            DocumentedCommand result = new DocumentedCommand("Return the functor that perform the delete operation.");
            result.AddAttribute<string>("Role", "role of the functor");
            result.SetReturn<VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>>>("Functor that performs the delete operation.");

            result.CommandFunctor = (node) =>
               {
                   VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>> resultFunctor = selectedNodes =>
                       {
                           // The second button, No, is the default, so pressing Enter cancels the
                           // deletion.
                           if (MessageBox.Show((Form)ifGUILib.GetMainForm(), "Do you want to delete the highlighted object(s)?",
                                               "Confirm delete operation", MessageBoxButtons.YesNo,
                                               MessageBoxIcon.Question,
                                               MessageBoxDefaultButton.Button2) == DialogResult.No)
                           {
                               return;
                           }

                           // All removals share one write transaction named "Delete Entity
                           // Operation".
                           using (TransactionHelper.CreateWriteTransaction(access, "Delete Entity Operation"))
                           {
                               // Go through all the selected paths
                               string progressName = "Entity.Delete:";
                               // One progress handle covers the whole loop and is released after
                               // it.
                               int prgHandle = IFWait.GetProgressHandle(progressName, 0);
                               foreach (IEnumerable<IObjectBase> path in selectedNodes)
                               {
                                   List<IObjectBase> nodeList = path.ToList();
                                   if (nodeList.Count > 0)
                                   {
                                       IObjectBase currentObject = nodeList[0];

                                       // Objects already flagged as deleted are skipped, so an
                                       // object reached through several paths or removed earlier
                                       // in the loop is not removed twice.
                                       if (!datIsDeleted.GetValue(currentObject))
                                       {
                                           IFWait.AddMessage(prgHandle, 0, progressName,
                                                             "Deleting entity '{0}' ...",
                                                             datName.GetValue(currentObject));
                                           // The thread pauses 200 ms per deleted object and 1000
                                           // ms after the loop, on the thread that runs the menu
                                           // action.
                                           System.Threading.Thread.Sleep(200);
                                           IObjectBase parentObject = GetParentFromPath(nodeList);
                                           relDelete.Remove(currentObject, parentObject);
                                       }
                                   }
                               }
                               System.Threading.Thread.Sleep(1000);
                               IFWait.ReleaseProgressHandle(prgHandle);
                           }
                       };
                   return resultFunctor;
               };

            return result;
        }
        
        /// <summary>
        /// Returns the nearest ancestor in a selected path that has an entity type, skipping index
        /// 0, which is the selected object itself. For [module, group, application] the group has
        /// no type, so the application is returned; a path with no such ancestor gives null.
        /// </summary>
        public IObjectBase GetParentFromPath(List<IObjectBase> nodeList)
        {
            IObjectBase parentObject = null;
            int l = nodeList.Count;
            // Starts at 1 so the selected object is never its own parent.
            for (int i = 1; i < l; i++)
            {
                if (datEntityTypeName.GetValue(nodeList[i]) != null)
                {
                    parentObject = nodeList[i];
                    break;
                }
            }
            return parentObject;
        }

        /// <summary>
        /// Returns the first ancestor in a path whose entity type is the Application type, or null
        /// if none; the selected object at index 0 is never checked.
        /// </summary>
        public IObjectBase GetApplicationFromPath(List<IObjectBase> nodeList)
        {
            IObjectBase parentObject = null;
            int l = nodeList.Count;
            for (int i = 1; i < l; i++)
            {
                if (datEntityTypeName.GetValue(nodeList[i]) == "torneTec_EIF_Application")
                {
                    parentObject = nodeList[i];
                    break;
                }
            }
            return parentObject;
        }

        //-----------------------------------
        // Helper methods
        //-----------------------------------
        private string CleanClipboard(string str)
        {
            // Removes every run of characters other than word characters, square brackets, dots
            // and asterisks, so "ab c-[1]" becomes "abc[1]". KeyPress accepts the same set.
            const string escStr = @"[^\w\[\]\.\*]+";
            var regex = new Regex(escStr, RegexOptions.Compiled);

            return regex.Replace(str, "");
        }

        /// <summary>
        /// Called from the wrapped mouse controller before the previous handler; it has no effect
        /// of its own.
        /// </summary>
        private void MouseUp(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Handles the control keys of the buffered search. Ctrl+V, Ctrl+F, Backspace and Escape
        /// are consumed, while F3 and the navigation keys also reach the tree. Every key press
        /// first clears goToNext and backwards, so F3 navigation only applies to the tick started
        /// by that F3 press.
        /// </summary>
        private void KeyDown(object sender, KeyEventArgs e)
        {
            // Reset on every key so typed characters start a new search instead of stepping
            // through old hits.
            goToNext = false;
            backwards = false;

            // buffer clipboard
            if (Keys.V == e.KeyCode && e.Control)
            {
                // Pasted text is upper-cased unless case-sensitive search is on, then cleaned with
                // CleanClipboard before it joins the buffer.
                string s = Clipboard.GetText();

                if (this.searchCaseSensitive != true)
                {
                    s = s.ToUpper();
                }

                // The dialog opens on the next tick, which UpdateControlTitle schedules 500 ms
                // ahead.
                this.searchBuffer += CleanClipboard(s);
                openSearchDlg = true;

                UpdateControlTitle();

                e.SuppressKeyPress = true;
                e.Handled = true;
                return;
            }

            // go to next element
            if (Keys.F3 == e.KeyCode)
            {
                // F3 steps forward and Shift+F3 backward. With a non-empty buffer,
                // UpdateControlTitle starts the timer at 1 ms because goToNext is set, so the step
                // happens almost at once; the key is not marked handled.
                if (e.Shift)
                {
                    goToNext = true;
                    backwards = true;

                    UpdateControlTitle();
                }
                else
                {
                    goToNext = true;
                    backwards = false;

                    UpdateControlTitle();
                }
            }

            // search field clipboard
            if (Keys.F == e.KeyCode && e.Control)
            {
                // Ctrl+F opens an empty search dialog. The buffer is cleared and
                // UpdateControlTitle runs first because it stops the timer for an empty buffer;
                // the timer is started only afterwards at 1 ms, so the order of these steps
                // matters.
                searchBuffer = "";

                UpdateControlTitle();

                System.Windows.Forms.Application.UseWaitCursor = true;
                e.SuppressKeyPress = true;
                e.Handled = true;


                openSearchDlg = true;


                // Because openSearchDlg is set, the tick shows the dialog even though the buffer
                // is empty.
                timer.Interval = 1;
                timer.Start();


                return;
            }

            // delete one element from buffer
            if (Keys.Back == e.KeyCode)
            {
                // Removes the last character of a non-empty buffer and reschedules the dialog; an
                // empty buffer is left as is.
                if (searchBuffer.Length > 0)
                {
                    searchBuffer = searchBuffer.Substring(0, searchBuffer.Length - 1);
                    openSearchDlg = true;
                    UpdateControlTitle();
                }

                // SuppressKeyPress also prevents KeyPress from firing for Backspace, so the
                // character filter never sees it.
                e.SuppressKeyPress = true;
                e.Handled = true;
                return;
            }

            // clear search buffer
            if (Keys.Escape == e.KeyCode)
            {
                // Escape clears the buffer; UpdateControlTitle then stops the timer and restores
                // the label.
                searchBuffer = "";
                UpdateControlTitle();

                e.SuppressKeyPress = true;
                e.Handled = true;
                return;
            }

            // clear search buffer
            if (Keys.Up == e.KeyCode ||
                Keys.Down == e.KeyCode ||
                Keys.Prior == e.KeyCode ||
                Keys.Next == e.KeyCode)
            {
                // Navigation keys drop the buffer but are not marked handled, so the tree still
                // moves the focus.
                searchBuffer = "";
                UpdateControlTitle();
                return;
            }
        }

        /// <summary>
        /// Appends each typed character that is a word character, bracket, dot or asterisk to the
        /// buffer, upper-cased unless case-sensitive search is on; other characters are marked
        /// handled so the tree ignores them. Every key press then reschedules the dialog, so typing
        /// "AB" quickly opens it once, 500 ms after the last key, with "AB".
        /// </summary>
        private void KeyPress(object sender, KeyPressEventArgs e)
        {
            // The pattern matches the same characters that CleanClipboard keeps, so typed and
            // pasted text follow one rule.
            Regex escChar = new Regex(@"[\w\[\]\.\*]+", RegexOptions.Compiled);
            string s = e.KeyChar + "";

            if (escChar.IsMatch(s))
            {
                if (this.searchCaseSensitive != true)
                {
                    s = s.ToUpper();
                }

                searchBuffer += s;
            }
            else 
            {
                // Rejected characters still reschedule the dialog below with an unchanged buffer.
                e.Handled = true;
            }
            openSearchDlg = true;
            // Restarts the 500 ms wait; each new key press pushes the dialog out again.
            UpdateControlTitle();
        }

        void UpdateControlTitle()
        {
            UpdateControlTitle(false, false);
        }

        /// <summary>
        /// Shows the search buffer in the tab label and, where needed, schedules the next timer
        /// tick. noMoreAvailable adds the "&lt;No more objects found&gt;" note and leaves the timer
        /// stopped; onlyUpdateText changes the label without starting the timer. A tree with no
        /// root value or an empty buffer restores the original label and stops the timer.
        /// </summary>
        void UpdateControlTitle(bool noMoreAvailable, bool onlyUpdateText)
        {
            // update GUI
            // first find the tab constrol
            CustomTabCtrl cTabControl = this.parent as CustomTabCtrl;
            // Works on the page that is visible now, which can be a different tree from the one
            // that took the keystroke.
            torneTec.Common.TreeView.TreeView<IObjectBase> theTabPage = cTabControl.GetVisiblePage() as torneTec.Common.TreeView.TreeView<IObjectBase>;

            // Determine the root node
            IForest<object> tf = theTabPage.CompleteTreeNodesForest<object>();
            IObjectBase rootOB = theTabPage.RepresentedValue<object>(tf.TopNodes.FirstOrDefault());

            // A tree with no root value has nothing to search, so the search state is dropped.
            if (rootOB == null)
            {
                // stop timer
                timer.Stop();
                // stop search
                searchBuffer = "";
                // refresh titlebar
                cTabControl.LabelControlName.Text = cTabControl.lableOrig;
                cTabControl.Update();
                return;
            }

            // An empty buffer ends any pending tick; the Ctrl+F handler starts the timer itself
            // after this call.
            if (searchBuffer == "")
            {
                timer.Stop();
                // refresh titlebar
                cTabControl.LabelControlName.Text = cTabControl.lableOrig;
                cTabControl.Update();
                return;
            }
            else
            {
                if (noMoreAvailable)
                {
                    cTabControl.LabelControlName.Text = cTabControl.lableOrig + " (" + searchBuffer + ") <No more objects found>";
                }
                else
                {
                    cTabControl.LabelControlName.Text = cTabControl.lableOrig + " (" + searchBuffer + ")";
                }
            }

            // Stopped before any restart so a running countdown begins again from zero.
            timer.Stop();

            // timer_Tick uses this path to refresh the label after the dialog without scheduling
            // another tick.
            if (onlyUpdateText)
            {
                cTabControl.Update();
                return;
            }

            // F3 navigation runs after 1 ms, typed input after 500 ms; once no more hits are found
            // the timer stays stopped.
            if (!noMoreAvailable)
            {
                if (goToNext)
                {
                    timer.Interval = 1;
                }
                else
                {
                    timer.Interval = 500;
                }

                // start timer
                timer.Start();
            }

            cTabControl.Update();
        }

        /// <summary>
        /// Runs the search step. When a dialog is pending it shows the search dialog for the
        /// visible tree: Cancel clears the buffer and the hits, OK takes the dialog's search string
        /// and hit list and marks the search for a restart. With a non-empty buffer it then moves
        /// to the next hit through GotoNode.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            // Stopped first so the timer does not fire again while the modal dialog is open;
            // UpdateControlTitle restarts it when needed.
            timer.Stop();   // will be restarted later

            if (openSearchDlg)
            {
                // The dialog gets the current buffer and case mode and builds the occurrence list
                // that GotoNode walks.
                BufferSearchDlg bSearchDlg = new BufferSearchDlg(this.access, this.searchBuffer, this.searchCaseSensitive);

                torneTec.Common.TreeView.TreeView<IObjectBase> theTabPage = (this.parent as CustomTabCtrl).GetVisiblePage() as torneTec.Common.TreeView.TreeView<IObjectBase>;

                IForest<object> tf = theTabPage.CompleteTreeNodesForest<object>();

                bSearchDlg.tv = theTabPage;
                bSearchDlg.tf = tf;

                System.Windows.Forms.Application.UseWaitCursor = false;

                // Cancel clears the buffer, so the empty-buffer check below returns without
                // navigating.
                if (DialogResult.Cancel == bSearchDlg.ShowDialog((Form)ifGUILib.GetMainForm()))
                {
                    timer.Stop();
                    searchBuffer = "";
                    restartSearch = false;
                    occurrences = null;
                }
                else
                {
                    // The buffer takes the string as edited in the dialog, upper-cased unless
                    // case-sensitive search is on.
                    searchBuffer = bSearchDlg.searchString;
                    
                    if (this.searchCaseSensitive != true)
                    {
                        searchBuffer = searchBuffer.ToUpper();
                    }
                    
                    // restartSearch makes the next GotoNode jump to the first hit.
                    occurrences = bSearchDlg.occurrences;
                    restartSearch = true;
                }
                bSearchDlg.Dispose();

                openSearchDlg = false;
                // refresh titlebar
                UpdateControlTitle(false, true);
            }

            // No search text means no navigation.
            if (searchBuffer == "")
            {
                timer.Stop();
                return;
            }

            // go to next occurance
            GotoNode((this.parent as CustomTabCtrl).GetVisiblePage());
        }

        /// <summary>
        /// Picks the hit to show and expands the tree to it. After a new search the first
        /// occurrence is used; otherwise F3 moves one index forward or backward from curObject.
        /// With occurrences [A, B, C] and curObject B, F3 gives C and Shift+F3 gives A; from C, F3
        /// finds nothing and the label reports no more objects. Shift+F3 from an object not in the
        /// list starts at the last one.
        /// </summary>
        void GotoNode(Control treeView)
        {
            IObjectBase objectHit = null;


            // No list or an empty list leaves objectHit null and leads to the no-more-objects
            // label.
            if (occurrences != null)
                if (occurrences.Count > 0)
                {
                    if (restartSearch)
                    {
                        objectHit = occurrences[0];
                        restartSearch = false;
                    }
                    else
                    {
                        // IndexOf gives -1 when curObject is null or not in the list; F3 forward
                        // then lands on index 0.
                        int objectIndex = occurrences.IndexOf(curObject);

                        if (goToNext)
                        {
                            if (backwards)
                            {
                                // At index 0 backward navigation finds nothing and does not wrap
                                // to the end.
                                if (objectIndex > 0)
                                {
                                    objectHit = occurrences[objectIndex - 1];
                                }
                                else if (objectIndex < 0)
                                {
                                    objectHit = occurrences[occurrences.Count - 1];
                                }
                            }
                            else
                            {
                                // At the last index forward navigation finds nothing and does not
                                // wrap to the start.
                                if (objectIndex < occurrences.Count - 1)
                                {
                                    objectHit = occurrences[objectIndex + 1];
                                }
                            }
                        }

                    }
                }


            // A miss clears curObject, so the next Shift+F3 starts again from the last hit and the
            // next F3 from the first.
            curObject = objectHit;
            if (objectHit == null)
            {
                // no more objects available
                UpdateControlTitle(true, false);
                return;
            }

            // get tree view
            torneTec.Common.TreeView.TreeView<IObjectBase> tv = treeView as torneTec.Common.TreeView.TreeView<IObjectBase>;

            // get tree nodes forest
            IForest<object> tf = tv.CompleteTreeNodesForest<object>();
            // GetPath returns the chain from application down to the hit, the sequence that
            // SelectExpandAndMakeVisible matches level by level.
            List<IObjectBase> objectList = GetPath(objectHit);

            SelectExpandAndMakeVisible(tv, tf, 0, objectList.Count, objectList, tf.TopNodes);
        }

        /// <summary>
        /// Builds the object chain from the application down to the given object. It climbs the
        /// inverse occurrence relation, inserting each ancestor at the front, then puts the
        /// software module of the topmost occurrence and that module's application in front and
        /// appends the object itself. Ancestors O1 above O2 give [application, module, O1, O2,
        /// object]; an object without an occurrence parent gives an empty list.
        /// </summary>
        List<IObjectBase> GetPath(IObjectBase child)
        {
            List<IObjectBase> objectList = new List<IObjectBase>();

            // All relation reads share one read transaction, ended before returning.
            IAccessTransaction trans = access.TransactionAspect.StartReadTransaction();

            // Find the chain up from the leaf
            IObjectBase actual = relOccurrenceInverse.Children(child).FirstOrDefault();
            // Each step inserts at the front, so the list runs from the top of the chain downward.
            while (actual != null)
            {
                objectList.Insert(0, actual);
                actual = relOccurrenceInverse.Children(actual).FirstOrDefault();
            }

            // Add the SWModule, the Application and the leaf
            if (objectList.Count > 0)
            {
                // Both inserts use the current first element, so the module is found from the
                // topmost occurrence and the application from that module.
                objectList.Insert(0, relSWModuleInverse.Children(objectList[0]).FirstOrDefault());
                objectList.Insert(0, relApplicationInverse.Children(objectList[0]).FirstOrDefault());
                objectList.Add(child);
            }

            access.TransactionAspect.EndReadTransaction(trans);

            return objectList;
        }

        /// <summary>
        /// Walks down the tree matching objects[level] at each depth, then shows, focuses and
        /// selects the node for the last object; it returns true only when that node is reached. A
        /// group node without an entity type is entered at the same level, except groups whose
        /// first child is a software module, which are skipped. The first group entered decides the
        /// result, so siblings after it are not checked.
        /// </summary>
        bool SelectExpandAndMakeVisible(torneTec.Common.TreeView.TreeView<IObjectBase> tv, IForest<object> tf, int level, int levelMax, List<IObjectBase> objects, IEnumerable<object> nodes)
        {
            // The recursion stops once every level has been used without reaching a final match.
            if (level >= levelMax)
            {
                return false;
            }

            IObjectBase obj = objects[level];

            foreach (object node in nodes)
            {
                IObjectBase value = tv.RepresentedValue<object>(node);
                // Groups have no entity type and do not appear in the path, so they are searched
                // through without consuming a level.
                if (datEntityTypeName.GetValue(value) == null)
                {
                    // Group
                    IObjectBase firstChildValue = tv.RepresentedValue<object>(tf.Children(node).FirstOrDefault());
                    if (datEntityTypeName.GetValue(firstChildValue) == "torneTec_EIF_SWModule")
                    {
                        continue;
                    }
                    // The search continues only inside this group; its result is returned even
                    // when it is false.
                    return SelectExpandAndMakeVisible(tv, tf, level, levelMax, objects, tf.Children(node));
                }
                
                // Objects are compared by reference with the path element for this level.
                if (value == obj)
                {
                    level++;
                    if (level < levelMax)
                        return SelectExpandAndMakeVisible(tv, tf, level, levelMax, objects, tf.Children(node));
                    // The last path element has been matched, so this node is the hit.
                    if (level == objects.Count)
                    {
                        tv.MakeNodeVisible<object>(node);
                        tv.SetFocusedNode<object>(node);

                        // The selection is replaced inside one change transaction, so it ends up
                        // holding only the hit.
                        tv.SelectionChangeSet.BeginTransaction(false);
                        tv.SelectionChangeSet.Clear();
                        tv.SelectionChangeSet.Add(tv.RepresentedValue<object>(node));
                        tv.SelectionChangeSet.EndTransaction();
                        return true;
                    }
                    return false;
                }
            }
            // When no node at this depth matches, the same nodes are searched again for the next
            // path element, skipping the path element that did not match.
            return SelectExpandAndMakeVisible(tv, tf, level + 1, levelMax, objects, nodes);
        }


		#region Tabs
        /// <summary>
        /// Switches the main form's cursor between wait and default; the insert functors call it
        /// around their write transactions.
        /// </summary>
        private void SetWaitCursor(bool set)
        {
            Form m = (Form)ifGUILib.GetMainForm();
            if (set)
            {
                m.Cursor = Cursors.WaitCursor;
            }
            else
            {
                m.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Read the filter list configuration from the filter list file.
        /// </summary>
        private void LoadFilterList()
        {
            // Open for reading
            using (StreamReader reader = filterFile.OpenStream(FileMode.Open))
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;

                // Read the XML file into the document
                document.Load(reader);

                // Parse the configuration
                foreach (XmlNode filterNode in document.SelectNodes("//torneTec/EIF/Filter"))
                {
                    // Defaults for each Filter element: no flag, empty display name, default view
                    // None and allowed views Both.
                    Occurrence.Flags flag = 0;
                    string displayName = "";
                    FilterOptions dView = FilterOptions.None;
                    FilterOptions aViews = FilterOptions.Both;

                    foreach (XmlNode node in filterNode.ChildNodes)
                    {
                        switch (node.Name)
                        {
                            case "Name":
                                // Enum.Parse throws for names that are not members of
                                // Occurrence.Flags; the same holds for the view options below.
                                flag = (Occurrence.Flags)Enum.Parse(typeof(Occurrence.Flags), node.InnerText);
                                break;
                            case "DisplayName":
                                displayName = node.InnerText;
                                break;
                            case "DefaultView":
                                dView = (FilterOptions)Enum.Parse(typeof(FilterOptions), node.InnerText);
                                break;
                            case "AllowedViews":
                                aViews = (FilterOptions)Enum.Parse(typeof(FilterOptions), node.InnerText);
                                break;
                        }
                    }
                    // Filters whose flag stays zero are skipped, and a display name that is
                    // already present keeps its first definition.
                    if (flag != 0 && !filterList.ContainsKey(displayName))
                    {
                        filterList.Add(displayName, new FilterObj(flag, displayName, dView, aViews));
                    }
                }
            }
        }
		#endregion

        /// <summary>
        /// Interpreter commands for the tree's context menu and the insert actions behind it. An
        /// instance is created in Load and shares the outer control's access, handle and path
        /// helpers; the menu builders check CanAdd in read transactions, and the functors they call
        /// write through the insert relations.
        /// </summary>
        internal class GUICommands : SimpleInterpreterGUICommandsBase<ISelectionProvider<IObjectBase>>
        {
            private Access access;
            private TreeViewControl tvCtrl;

            public GUICommands(string dynEnv, SimpleInterpreter sI, TreeViewControl ctrl)
                : base(dynEnv, sI)
            {
                // Copied at construction, so Load must have set access before this object is
                // created.
                access = ctrl.access;
                tvCtrl = ctrl;
            }

            /// <summary>
            /// Builds the menu item for inserting service calls. With Type "one" the item gets one
            /// submenu per service module, each with Above, Below and "Above and below" entries;
            /// with any other Type a single set of those entries inserts all modules. The item is
            /// omitted when the sender is not a tree view, nothing is selected, no application is
            /// in the first path, any CanAdd reports "not supported", or the mode's conditions are
            /// not met.
            /// </summary>
            public DocumentedCommand InterpretTreeViewAddServiceCallsMenuItemCommand()
            {
                DocumentedCommand result = new DocumentedCommand("Add menu item that works on the specified nodes together with the hierarchy information as provided by TreeView to insert service callls");
                result.AddArgument<string>("Text", "Text of menu command (before localization)");
                result.AddRole<VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>>>("ApplyFunctor", "Functor called when menu item is chosen");
                result.SetReturn<GeneralMenuItem>("Generated menu item");
                result.AddIndex("TreeView", "MenuItem");

                result.CommandFunctor = node =>
                {
                    // The accessor is fetched each time the menu is built, using the shared handle
                    // without an insert position.
                    IRelationAccessor relInsertServices = access.DataAspect.GetRelationAccessor("torneTec_EIF_Servicehandler_ACM_dsEcu_FunctionCalls_Insert", tvCtrl.handle);
                    torneTec.Common.TreeView.TreeView<IObjectBase> tv = (torneTec.Common.TreeView.TreeView<IObjectBase>)GetSender(node);
                    if (tv == null)
                    {
                        return null;
                    }

                    object menu = GetMenu(node);
                    string staticEnv = "TreeView.TreeViewAddServiceCallsMenuItem";
                    string dynEnv = GetDynEnv(node);
                    string text = base.SimpleInterpreter.GetStringAttribute(node, "Text", null);
                    // Lower-cased, so "One" and "ONE" also select the per-module mode.
                    string type = base.SimpleInterpreter.GetStringAttribute(node, "Type", "").ToLower();

                    // Only the functor matching the Type mode is kept; an ApplyFunctor of the
                    // other signature gives null through the cast.
                    VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>, IObjectBase, string> applyOne = null;
                    VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>, IEnumerable<IObjectBase>, string> applyAll = null;

                    foreach (XmlNode child in node.ChildNodes)
                    {
                        object obj = base.SimpleInterpreter.Interpret(child);
                        string role = base.SimpleInterpreter.GetRoleAttribute(child);
                        // A later ApplyFunctor child replaces an earlier one.
                        if (role == "ApplyFunctor")
                        {
                            if (type == "one")
                            {
                                applyOne = obj as VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>, IObjectBase, string>;
                            }
                            else
                            {
                                applyAll = obj as VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>, IEnumerable<IObjectBase>, string>;
                            }
                        }
                    }

                    // The item starts disabled and is enabled only when service modules exist.
                    GeneralMenuItem menuItem = new GeneralMenuItem(text, staticEnv, dynEnv);
                    menuItem.Enabled = false;

                    using (TransactionHelper.CreateReadTransaction(access))
                    {
                        // Collect the paths of all selected nodes
                        List<IEnumerable<IObjectBase>> listNodes = new List<IEnumerable<IObjectBase>>();
                        // One path is built per tree node that shows a selected object, since one
                        // object can appear in several places.
                        foreach (IObjectBase selected in tv.SelectionReadSet)
                        {
                            foreach (object treeNode in tv.RepresentingTreeNodes<object>(selected))
                            {
                                List<IObjectBase> hierarchy = new List<IObjectBase>();
                                object current = treeNode;
                                while (current != null)
                                {
                                    // The path is collected from the node upward, so element 0 is
                                    // the selected object and the last element is the root.
                                    hierarchy.Add(tv.RepresentedValue<object>(current));
                                    current = tv.ParentTreeNode<object>(current);
                                }

                                // Keeps only the first path for each selected object; later paths
                                // whose first element matches an existing one are dropped.
                                if (listNodes.Where(o => o != null && o.FirstOrDefault() == hierarchy.FirstOrDefault()).FirstOrDefault() == null)
                                {
                                    listNodes.Add(hierarchy);
                                }
                            }
                        }

                        // No paths means nothing is selected, so no item is added.
                        if (!listNodes.Any() || listNodes.FirstOrDefault() == null)
                        {
                            return null;
                        }

                        // The application is taken from the first path only; every path is assumed
                        // to share it.
                        IObjectBase application = tvCtrl.GetApplicationFromPath(listNodes.First().ToList());
                        if (application == null)
                        {
                            return null;
                        }

                        // Service modules are the children of the application in the insert
                        // relation.
                        List<IObjectBase> serviceSWModules = relInsertServices.Children(application).ToList();
                        if (serviceSWModules.Count > 0)
                        {
                            menuItem.Enabled = true;
                            // In per-module mode each module gets its own submenu, enabled
                            // according to CheckCanAdd.
                            if (type == "one")
                            {
                                // Per-module mode adds no item when there is exactly one service
                                // module.
                                if (serviceSWModules.Count == 1)
                                {
                                    return null;
                                }

                                foreach (IObjectBase swModule in serviceSWModules)
                                {
                                    // A null result, meaning "not supported", removes the whole
                                    // item rather than a single submenu.
                                    bool? canAdd = CheckCanAdd(listNodes, swModule, relInsertServices);
                                    if (!canAdd.HasValue)
                                    {
                                        return null;
                                    }
                                    string name = tvCtrl.datName.GetValue(swModule);
                                    AddServiceCallsMenuItem(listNodes, menuItem, staticEnv, dynEnv, name, swModule, applyOne, canAdd.Value);
                                }
                            }
                            else
                            {
                                // All-modules mode needs its apply functor; without it no item is
                                // added.
                                if (applyAll == null)
                                {
                                    return null;
                                }

                                foreach (IObjectBase swModule in serviceSWModules)
                                {
                                    bool? canAdd = CheckCanAdd(listNodes, swModule, relInsertServices);
                                    if (!canAdd.HasValue)
                                    {
                                        return null;
                                    }
                                    // A single module that cannot be added to every path disables
                                    // the whole item.
                                    if (canAdd == false)
                                    {
                                        menuItem.Enabled = false;
                                    }
                                }

                                // The three entries pass "Above", "Below" or an empty string as
                                // the insert position, which the apply functor stores under
                                // InsertPosition.
                                if (menuItem.Enabled)
                                {
                                    GeneralMenuItem above = new GeneralMenuItem("Above", staticEnv, dynEnv);
                                    MenuHelper.AddMenuItem(menuItem, above);
                                    above.Click += (sender, e) => applyAll(listNodes, serviceSWModules, "Above");

                                    GeneralMenuItem below = new GeneralMenuItem("Below", staticEnv, dynEnv);
                                    MenuHelper.AddMenuItem(menuItem, below);
                                    below.Click += (sender, e) => applyAll(listNodes, serviceSWModules, "Below");

                                    GeneralMenuItem aboveAndBelow = new GeneralMenuItem("Above and below", staticEnv, dynEnv);
                                    MenuHelper.AddMenuItem(menuItem, aboveAndBelow);
                                    aboveAndBelow.Click += (sender, e) => applyAll(listNodes, serviceSWModules, "");
                                }
                            }
                        }
                        else if (type == "one")
                        {
                            return null;
                        }
                    }

                    // In all-modules mode without service modules the item is still added, but
                    // disabled and without entries.
                    MenuHelper.AddMenuItem(menu, menuItem);
                    return menuItem;
                };

                return result;
            }

            /// <summary>
            /// Checks whether a service module can be added to every selected path, each at its
            /// first object under that object's nearest entity ancestor. It returns true when all
            /// pass, false at the first refusal, and null when that refusal's first message
            /// contains "not supported", which makes callers drop the menu item.
            /// </summary>
            private bool? CheckCanAdd(List<IEnumerable<IObjectBase>> listNodes, IObjectBase swModule, IRelationAccessor relInsertServices)
            {
                foreach (IEnumerable<IObjectBase> path in listNodes)
                {
                    List<IObjectBase> nodeList = path.ToList();
                    if (nodeList.Count > 0)
                    {
                        IObjectBase currentObject = nodeList[0];
                        IResult canAdd = relInsertServices.CanAdd(currentObject, tvCtrl.GetParentFromPath(nodeList), swModule);
                        if (!canAdd.Succeeded)
                        {
                            // Only the first message of the refusal is checked for the text "not
                            // supported".
                            if (canAdd.MessageInformation.First.Contains("not supported"))
                            {
                                return null;
                            }
                            return false;
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// Adds one submenu for a single service module; nothing is added without an apply
            /// functor, and a disabled submenu gets no Above/Below entries.
            /// </summary>
            public void AddServiceCallsMenuItem(List<IEnumerable<IObjectBase>> listNodes, object menu, string staticEnv, string dynEnv, string text, IObjectBase servSWModule, VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>, IObjectBase, string> apply, bool enable)
            {
                if (apply == null)
                {
                    return;
                }

                GeneralMenuItem menuItem = new GeneralMenuItem(text, staticEnv, dynEnv);
                menuItem.Enabled = enable;
                MenuHelper.AddMenuItem(menu, menuItem);

                // Each entry captures the paths and the module, so clicking it later uses the
                // selection from when the menu was built.
                if (menuItem.Enabled)
                {
                    GeneralMenuItem above = new GeneralMenuItem("Above", staticEnv, dynEnv);
                    MenuHelper.AddMenuItem(menuItem, above);
                    above.Click += (sender, e) => apply(listNodes, servSWModule, "Above");

                    GeneralMenuItem below = new GeneralMenuItem("Below", staticEnv, dynEnv);
                    MenuHelper.AddMenuItem(menuItem, below);
                    below.Click += (sender, e) => apply(listNodes, servSWModule, "Below");

                    GeneralMenuItem aboveAndBelow = new GeneralMenuItem("Above and below", staticEnv, dynEnv);
                    MenuHelper.AddMenuItem(menuItem, aboveAndBelow);
                    aboveAndBelow.Click += (sender, e) => apply(listNodes, servSWModule, "");
                }
            }

            /// <summary>
            /// Builds the action that inserts one service module at every selected path. The
            /// position string ("Above", "Below" or empty) goes into a clone of the shared handle,
            /// so the insert relation fetched with that clone sees it while the shared handle stays
            /// unchanged. All inserts share one write transaction, and the wait cursor is shown
            /// while they run.
            /// </summary>
            public DocumentedCommand InterpretGetInsertServiceApplyFunctorCommand()
            {
                DocumentedCommand result = new DocumentedCommand("Return the functor that perform the insert operation.");
                result.AddAttribute<string>("Role", "role of the functor");
                result.SetReturn<VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>, IObjectBase, string>>("Functor that performs the insert operation.");

                result.CommandFunctor = node =>
                {
                    VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>, IObjectBase, string> resultFunctor = (selectedNodes, swModule, insertLocation) =>
                    {
                        tvCtrl.SetWaitCursor(true);
                        // The shared handle is cloned so the insert position stays local to this
                        // call.
                        Container insertHandle = tvCtrl.handle.Clone();
                        insertHandle.Add("InsertPosition", insertLocation);
                        IRelationAccessor relInsertServices = access.DataAspect.GetRelationAccessor("torneTec_EIF_Servicehandler_ACM_dsEcu_FunctionCalls_Insert", insertHandle);

                        // Each path inserts at its first object, under the nearest entity ancestor
                        // found by GetParentFromPath.
                        using (TransactionHelper.CreateWriteTransaction(access, "Add Service Calls Operation"))
                        {
                            foreach (IEnumerable<IObjectBase> path in selectedNodes)
                            {
                                List<IObjectBase> nodeList = path.ToList();
                                if (nodeList.Count > 0)
                                {
                                    IObjectBase currentObject = nodeList[0];
                                    relInsertServices.Add(currentObject, tvCtrl.GetParentFromPath(nodeList), swModule);
                                }
                            }
                        }

                        tvCtrl.SetWaitCursor(false);
                    };
                    return resultFunctor;
                };

                return result;
            }

            /// <summary>
            /// Same as the single-module action, but each selected path receives every given
            /// service module in the order the modules are enumerated, all within one write
            /// transaction.
            /// </summary>
            public DocumentedCommand InterpretGetInsertServicesAllApplyFunctorCommand()
            {
                DocumentedCommand result = new DocumentedCommand("Return the functor that perform the insert operation for all services.");
                result.AddAttribute<string>("Role", "role of the functor");
                result.SetReturn<VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>, IEnumerable<IObjectBase>, string>>("Functor that performs the insert operation.");

                result.CommandFunctor = node =>
                {
                    VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>, IEnumerable<IObjectBase>, string> resultFunctor = (selectedNodes, swModules, insertLocation) =>
                    {
                        tvCtrl.SetWaitCursor(true);
                        Container insertHandle = tvCtrl.handle.Clone();
                        insertHandle.Add("InsertPosition", insertLocation);
                        IRelationAccessor relInsertServices = access.DataAspect.GetRelationAccessor("torneTec_EIF_Servicehandler_ACM_dsEcu_FunctionCalls_Insert", insertHandle);

                        using (TransactionHelper.CreateWriteTransaction(access, "Add Service Calls Operation for all"))
                        {
                            foreach (IEnumerable<IObjectBase> path in selectedNodes)
                            {
                                List<IObjectBase> nodeList = path.ToList();
                                if (nodeList.Count > 0)
                                {
                                    IObjectBase currentObject = nodeList[0];
                                    // The module loop is inside the path loop, so all modules are
                                    // inserted at one path before the next path.
                                    foreach (IObjectBase swModule in swModules)
                                    {
                                        relInsertServices.Add(currentObject, tvCtrl.GetParentFromPath(nodeList), swModule);
                                    }
                                }
                            }
                        }

                        tvCtrl.SetWaitCursor(false);
                    };
                    return resultFunctor;
                };

                return result;
            }

            /// <summary>
            /// Builds the menu item that adds the selected library objects to the configuration.
            /// With nothing selected or any CanAdd reporting "not supported" no item is added; any
            /// other refusal adds the item disabled; when every object passes, the item is enabled
            /// and clicking it calls the apply functor with the collected objects.
            /// </summary>
            public DocumentedCommand InterpretTreeViewAddToConfigurationMenuItemCommand()
            {
                DocumentedCommand result = new DocumentedCommand("Add menu item that works on the specified nodes together with the hierarchy information as provided by TreeView to insert TSystem and SWModule");
                result.AddArgument<string>("Text", "Text of menu command (before localization)");
                result.AddRole<VoidFunctor<IEnumerable<IObjectBase>>>("ApplyFunctor", "Functor called when menu item is chosen");
                result.SetReturn<GeneralMenuItem>("Generated menu item");
                result.AddIndex("TreeView", "MenuItem");

                result.CommandFunctor = node =>
                {
                    IRelationAccessor relInsertObjects = access.DataAspect.GetRelationAccessor("torneTec_EIF_GUIHandler_ACM_LibraryObjects_Insert", tvCtrl.handle);
                    torneTec.Common.TreeView.TreeView<IObjectBase> tv = (torneTec.Common.TreeView.TreeView<IObjectBase>)GetSender(node);
                    if (tv == null)
                    {
                        return null;
                    }

                    object menu = GetMenu(node);
                    string staticEnv = "TreeView.TreeViewAddToConfigurationMenuItem";
                    string dynEnv = GetDynEnv(node);
                    string text = base.SimpleInterpreter.GetStringAttribute(node, "Text", null);

                    VoidFunctor<IEnumerable<IObjectBase>> apply = null;

                    foreach (XmlNode child in node.ChildNodes)
                    {
                        object obj = base.SimpleInterpreter.Interpret(child);
                        string role = base.SimpleInterpreter.GetRoleAttribute(child);
                        if (role == "ApplyFunctor")
                        {
                            apply = obj as VoidFunctor<IEnumerable<IObjectBase>>;
                        }
                    }

                    GeneralMenuItem menuItem = new GeneralMenuItem(text, staticEnv, dynEnv);
                    menuItem.Enabled = false;

                    using (TransactionHelper.CreateReadTransaction(access))
                    {
                        List<IObjectBase> listObjects = new List<IObjectBase>();
                        // One entry is added per tree node showing a selected object, so an object
                        // shown in several places appears several times.
                        foreach (IObjectBase selected in tv.SelectionReadSet)
                        {
                            foreach (object treeNode in tv.RepresentingTreeNodes<object>(selected))
                            {
                                listObjects.Add(tv.RepresentedValue<object>(treeNode));
                            }
                        }

                        if (listObjects.Count == 0)
                        {
                            return null;
                        }

                        // The first refusal decides the result; later objects are not checked.
                        foreach (IObjectBase selectedObject in listObjects)
                        {
                            IResult canAdd = relInsertObjects.CanAdd(selectedObject);
                            if (!canAdd.Succeeded)
                            {
                                // Only the first message text is checked for "not supported".
                                if (canAdd.MessageInformation.First.Contains("not supported"))
                                {
                                    return null;
                                }
                                MenuHelper.AddMenuItem(menu, menuItem);
                                return menuItem;
                            }
                        }

                        // The click handler captures the list built here, so it acts on the
                        // selection from when the menu was opened.
                        menuItem.Enabled = true;
                        menuItem.Click += (sender, e) => apply(listObjects);
                    }

                    MenuHelper.AddMenuItem(menu, menuItem);
                    return menuItem;
                };

                return result;
            }

            /// <summary>
            /// Builds the action that adds each given object to the configuration through the
            /// library-object insert relation in one write transaction, with the wait cursor shown
            /// while it runs.
            /// </summary>
            public DocumentedCommand InterpretGetInsertIntoConfigurationApplyFunctorCommand()
            {
                DocumentedCommand result = new DocumentedCommand("Return the functor that perform the insert operation for all objects.");
                result.AddAttribute<string>("Role", "role of the functor");
                result.SetReturn<VoidFunctor<IEnumerable<IObjectBase>, string>>("Functor that performs the insert operation.");

                result.CommandFunctor = node =>
                {
                    VoidFunctor<IEnumerable<IObjectBase>> resultFunctor = selectedObjects =>
                    {
                        tvCtrl.SetWaitCursor(true);
                        IRelationAccessor relInsertObjects = access.DataAspect.GetRelationAccessor("torneTec_EIF_GUIHandler_ACM_LibraryObjects_Insert", tvCtrl.handle);

                        using (TransactionHelper.CreateWriteTransaction(access, "Add Library Objects Operation"))
                        {
                            foreach (IObjectBase selectedObject in selectedObjects)
                            {
                                // Only the object itself is passed; both other arguments of Add
                                // are null.
                                relInsertObjects.Add(selectedObject, null, null);
                            }
                        }

                        tvCtrl.SetWaitCursor(false);
                    };
                    return resultFunctor;
                };

                return result;
            }
        }
    }
}
