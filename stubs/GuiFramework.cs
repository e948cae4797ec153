// Stand-in for the torneTec GUI framework (torneTec.Common.Foundation.GUIDataStructures and
// .GUIInterfaces) and its simple XML interpreter (.BasicDataStructures.SimpleInterpreter), which
// cannot be had: commands by element name with Role and string attributes, the GUI command base,
// view controllers, drag and drop helpers, drop descriptions, additional control data and menus.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml;

using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.Common.Foundation.BasicDataStructures.Containers;
using torneTec.Common.Foundation.BasicDataStructures.SimpleInterpreter;
using torneTec.Common.Foundation.FundamentalTypes;
using torneTec.Common.Foundation.GUIInterfaces;

namespace torneTec.Common.Foundation.BasicDataStructures.SimpleInterpreter
{
    /// <summary>
    /// Interprets XML elements by their name through the commands added for it; the dynamic
    /// environment (such as "Sender" and "Menu") is set by whoever starts an interpretation.
    /// </summary>
    public class SimpleInterpreter
    {
        private readonly Dictionary<string, DocumentedCommand> commands = new Dictionary<string, DocumentedCommand>();
        private readonly Dictionary<string, object> environment = new Dictionary<string, object>();

        public object this[string name]
        {
            get
            {
                object value;
                return this.environment.TryGetValue(name, out value) ? value : null;
            }
            set
            {
                this.environment[name] = value;
            }
        }

        public void AddInterpreterFunctor(string name, DocumentedCommand command)
        {
            this.commands[name] = command;
        }

        /// <summary>Runs the command named like the element; other nodes (comments) give null.</summary>
        public object Interpret(XmlNode node)
        {
            if (node.NodeType != XmlNodeType.Element)
            {
                return null;
            }
            DocumentedCommand command;
            if (!this.commands.TryGetValue(node.Name, out command))
            {
                throw new InvalidOperationException("No command '" + node.Name + "' is known to the interpreter");
            }
            return command.CommandFunctor(node);
        }

        public string GetRoleAttribute(XmlNode node)
        {
            return this.GetStringAttribute(node, "Role", null);
        }

        public string GetStringAttribute(XmlNode node, string name, string defaultValue)
        {
            XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name];
            return attribute == null ? defaultValue : attribute.Value;
        }
    }

    /// <summary>
    /// A command of the interpreter with its documentation.
    /// </summary>
    public class DocumentedCommand
    {
        private readonly List<string> documentation = new List<string>();

        public DocumentedCommand(string text)
        {
            this.documentation.Add(text);
        }

        public Functor<XmlNode, object> CommandFunctor { get; set; }

        public void AddRole<T>(string role, string text)
        {
            this.Document("Role", role, typeof(T), text);
        }

        public void AddAttribute<T>(string name, string text)
        {
            this.Document("Attribute", name, typeof(T), text);
        }

        public void AddArgument<T>(string name, string text)
        {
            this.Document("Argument", name, typeof(T), text);
        }

        public void SetReturn<T>(string text)
        {
            this.Document("Returns", "", typeof(T), text);
        }

        public void AddIndex(params string[] keywords)
        {
            this.documentation.Add("Index: " + string.Join(", ", keywords));
        }

        private void Document(string kind, string name, Type type, string text)
        {
            this.documentation.Add(kind + " " + name + " (" + type.Name + "): " + text);
        }
    }
}

namespace torneTec.Common.Foundation.GUIDataStructures.GUISimpleInterpreter
{
    /// <summary>
    /// Base of GUI commands: the sender and the menu come from the interpreter's dynamic environment.
    /// </summary>
    public class SimpleInterpreterGUICommandsBase<T> where T : class
    {
        private readonly string dynEnv;

        public SimpleInterpreterGUICommandsBase(string dynEnv, SimpleInterpreter sI)
        {
            this.dynEnv = dynEnv;
            this.SimpleInterpreter = sI;
        }

        public SimpleInterpreter SimpleInterpreter { get; private set; }

        protected T GetSender(XmlNode node)
        {
            return this.SimpleInterpreter["Sender"] as T;
        }

        protected object GetMenu(XmlNode node)
        {
            return this.SimpleInterpreter["Menu"];
        }

        protected string GetDynEnv(XmlNode node)
        {
            return this.SimpleInterpreter.GetStringAttribute(node, "DynEnv", this.dynEnv);
        }
    }
}

namespace torneTec.Common.Foundation.GUIInterfaces
{
    /// <summary>
    /// A control whose values can be selected.
    /// </summary>
    public interface ISelectionProvider<T>
    {
        IEnumerable<T> SelectionReadSet { get; }
    }

    /// <summary>
    /// Where a drop goes: the value dropped on; before (vertical True), after (False) or onto it
    /// (Unknown); and additional values such as "ParentsOfValue" and "FollowerValue".
    /// </summary>
    public interface IDropOnDescription<T>
    {
        bool HasDropOn(out T value);

        bool HasDropOn(out T value, ref Bool3 before, ref Bool3 vertical);

        bool HasAdditionalValue<V>(string name, out V value);
    }
}

namespace torneTec.Common.Foundation.GUIDataStructures.Misc
{
    /// <summary>
    /// Named data and methods kept beside a control.
    /// </summary>
    public static class AdditionalControlData
    {
        private static readonly ConditionalWeakTable<Control, Dictionary<string, object>> Data =
            new ConditionalWeakTable<Control, Dictionary<string, object>>();

        public static IDictionary<string, object> GetAdditionalDataAsProperty(Control control)
        {
            return Data.GetOrCreateValue(control);
        }

        /// <summary>Calls the method kept under the name (a Functor&lt;object, object&gt;).</summary>
        public static object CallMethod(Control control, string name, object argument)
        {
            object method;
            GetAdditionalDataAsProperty(control).TryGetValue(name, out method);
            Functor<object, object> functor = method as Functor<object, object>;
            if (functor == null)
            {
                throw new MissingMethodException(control.GetType().Name, name);
            }
            return functor(argument);
        }
    }

    /// <summary>
    /// A drop description read from a control's additional data: "DropOnValue", "DropOnVertical"
    /// and any other named value.
    /// </summary>
    public class DropOnDescription<T> : IDropOnDescription<T>
    {
        private IDictionary<string, object> property;

        public void SetAddtionalValueProperty(IDictionary<string, object> property)
        {
            this.property = property;
        }

        public bool HasDropOn(out T value)
        {
            return this.HasAdditionalValue("DropOnValue", out value);
        }

        public bool HasDropOn(out T value, ref Bool3 before, ref Bool3 vertical)
        {
            Bool3 position;
            if (this.HasAdditionalValue("DropOnVertical", out position))
            {
                before = position;
                vertical = position;
            }
            return this.HasDropOn(out value);
        }

        public bool HasAdditionalValue<V>(string name, out V value)
        {
            object found;
            if (this.property != null && this.property.TryGetValue(name, out found) && found is V)
            {
                value = (V)found;
                return true;
            }
            value = default(V);
            return false;
        }
    }
}

namespace torneTec.Common.Foundation.GUIDataStructures.ViewController
{
    /// <summary>
    /// A view event with the original WinForms event arguments.
    /// </summary>
    public class ViewControllerEventArgs : EventArgs
    {
        public ViewControllerEventArgs(EventArgs originalEventArgs)
        {
            this.OriginalEventArgs = originalEventArgs;
        }

        public EventArgs OriginalEventArgs { get; private set; }
    }

    /// <summary>
    /// Passes key events to functors.
    /// </summary>
    public class SimpleViewControllerKey
    {
        public VoidFunctor<object, ViewControllerEventArgs> KeyDownFunctor { get; set; }

        public VoidFunctor<object, ViewControllerEventArgs> KeyPressFunctor { get; set; }

        public VoidFunctor<object, ViewControllerEventArgs> KeyUpFunctor { get; set; }

        public void KeyDown(object sender, ViewControllerEventArgs eA)
        {
            Call(this.KeyDownFunctor, sender, eA);
        }

        public void KeyPress(object sender, ViewControllerEventArgs eA)
        {
            Call(this.KeyPressFunctor, sender, eA);
        }

        public void KeyUp(object sender, ViewControllerEventArgs eA)
        {
            Call(this.KeyUpFunctor, sender, eA);
        }

        internal static void Call(VoidFunctor<object, ViewControllerEventArgs> functor, object sender, ViewControllerEventArgs eA)
        {
            if (functor != null)
            {
                functor(sender, eA);
            }
        }
    }

    /// <summary>
    /// Passes mouse events to functors.
    /// </summary>
    public class SimpleViewControllerMouse
    {
        public VoidFunctor<object, ViewControllerEventArgs> MouseUpFunctor { get; set; }

        public VoidFunctor<object, ViewControllerEventArgs> MouseDownFunctor { get; set; }

        public VoidFunctor<object, ViewControllerEventArgs> MouseMoveFunctor { get; set; }

        public void MouseUp(object sender, ViewControllerEventArgs eA)
        {
            SimpleViewControllerKey.Call(this.MouseUpFunctor, sender, eA);
        }

        public void MouseDown(object sender, ViewControllerEventArgs eA)
        {
            SimpleViewControllerKey.Call(this.MouseDownFunctor, sender, eA);
        }

        public void MouseMove(object sender, ViewControllerEventArgs eA)
        {
            SimpleViewControllerKey.Call(this.MouseMoveFunctor, sender, eA);
        }
    }

    /// <summary>
    /// Helpers of the drag and drop functors.
    /// </summary>
    public static class DragDropFunctors
    {
        private static readonly IConversion Conversion = new SetConversion();

        /// <summary>Turns dragged data into a set of values.</summary>
        public interface IConversion
        {
            IReadSet<T> ConvertFrom<T>(object sender, object data);
        }

        public static IConversion StandardConversions
        {
            get { return Conversion; }
        }

        /// <summary>The DragDropEffects named by the node's Effect attribute.</summary>
        public static bool TryGetDragDropEffect(SimpleInterpreter sI, XmlNode node, out DragDropEffects effect)
        {
            effect = DragDropEffects.None;
            string text = sI.GetStringAttribute(node, "Effect", null);
            return text != null && Enum.TryParse(text, out effect);
        }

        /// <summary>Copy where Ctrl is held and copying is allowed, else Move where allowed, else Copy where allowed.</summary>
        public static DragDropEffects UserWantedDropEffect(object sender, ViewControllerEventArgs eA)
        {
            DragEventArgs e = eA.OriginalEventArgs as DragEventArgs;
            if (e == null)
            {
                return DragDropEffects.None;
            }
            bool copyAllowed = (e.AllowedEffect & DragDropEffects.Copy) != 0;
            if (copyAllowed && (e.KeyState & 8) != 0)
            {
                return DragDropEffects.Copy;
            }
            if ((e.AllowedEffect & DragDropEffects.Move) != 0)
            {
                return DragDropEffects.Move;
            }
            return copyAllowed ? DragDropEffects.Copy : DragDropEffects.None;
        }

        public static Functor<object, ViewControllerEventArgs, IDropOnDescription<T>> GetAsDropOnDescriptionFunctor<T>(object obj)
        {
            return obj as Functor<object, ViewControllerEventArgs, IDropOnDescription<T>>;
        }

        private class SetConversion : IConversion
        {
            public IReadSet<T> ConvertFrom<T>(object sender, object data)
            {
                IReadSet<T> set = data as IReadSet<T>;
                if (set != null || !(data is IEnumerable))
                {
                    return set;
                }
                return new Set<T>(((IEnumerable)data).OfType<T>());
            }
        }
    }
}

namespace torneTec.Common.Foundation.GUIDataStructures.CopyPasteHelper
{
    public static class CopyPasteHelper
    {
        /// <summary>The clipboard and drag and drop format of the tool's objects.</summary>
        public const string DefaultdSPACEFormatName = "torneTec.EIF.ObjectSet";
    }
}

namespace torneTec.Common.Foundation.GUIDataStructures.Menus
{
    /// <summary>
    /// A menu item of the tool's menus.
    /// </summary>
    public class GeneralMenuItem : ToolStripMenuItem
    {
        public GeneralMenuItem(string text, string staticEnv, string dynEnv)
            : base(text)
        {
            this.Name = staticEnv + "." + text;
            this.DynamicEnvironment = dynEnv;
        }

        public string DynamicEnvironment { get; private set; }
    }

    public static class MenuHelper
    {
        /// <summary>Adds the item to a menu strip or, as a submenu item, to a menu item.</summary>
        public static void AddMenuItem(object menu, ToolStripItem item)
        {
            ToolStrip strip = menu as ToolStrip;
            if (strip != null)
            {
                strip.Items.Add(item);
            }
            else
            {
                ((ToolStripDropDownItem)menu).DropDownItems.Add(item);
            }
        }
    }
}
