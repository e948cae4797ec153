// Stand-in for the torneTec EIF data server (TorneTec.Hbc.Data), which cannot be had:
// an in-memory object store loaded from a model file, with data values, named ordered
// relations and their inverses, read and write transactions whose write end tells listeners.
// The GUI handler relations live in Handlers.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

using TorneTec.Hbc.Data.Helpers.Misc;
using torneTec.EIF.Dataobject.Definitions.SWModule;

namespace TorneTec.Hbc.Data
{
    /// <summary>
    /// An object of the data server.
    /// </summary>
    public interface IObjectBase
    {
    }

    /// <summary>
    /// An open transaction.
    /// </summary>
    public interface IAccessTransaction
    {
    }

    /// <summary>
    /// The outcome of an operation of a relation accessor.
    /// </summary>
    public interface IResult
    {
        bool Succeeded { get; }

        MessageInformation MessageInformation { get; }
    }

    /// <summary>
    /// Reads one data value of objects.
    /// </summary>
    public interface IDataAccessor<T>
    {
        /// <summary>The value, or the default of T for a null or an object that is no entity.</summary>
        T GetValue(IObjectBase o);
    }

    /// <summary>
    /// A named relation of the data server, or a handler that works along it.
    /// </summary>
    public interface IRelationAccessor
    {
        IEnumerable<IObjectBase> Children(IObjectBase o);

        IResult CanRemove(IObjectBase o, IObjectBase parent);

        IResult Remove(IObjectBase o, IObjectBase parent);

        IResult CanAdd(IObjectBase o);

        IResult CanAdd(IObjectBase o, IObjectBase parent, IObjectBase other);

        IResult Add(IObjectBase o, IObjectBase parent, IObjectBase other);
    }

    /// <summary>
    /// An entity of the object store: data values and named ordered relations.
    /// </summary>
    public class ModelObject : IObjectBase
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        private readonly Dictionary<string, List<ModelObject>> relations = new Dictionary<string, List<ModelObject>>();
        private readonly Dictionary<string, List<ModelObject>> owners = new Dictionary<string, List<ModelObject>>();

        internal string EntityTypeName
        {
            get { return this.Get("EntityTypeName"); }
        }

        internal string Get(string name)
        {
            string value;
            return this.Values.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>The objects that this one holds in the relation.</summary>
        internal List<ModelObject> Related(string relation)
        {
            return Lookup(this.relations, relation);
        }

        /// <summary>The objects that hold this one in the relation.</summary>
        internal List<ModelObject> Owners(string relation)
        {
            return Lookup(this.owners, relation);
        }

        private static List<ModelObject> Lookup(Dictionary<string, List<ModelObject>> map, string relation)
        {
            List<ModelObject> list;
            if (!map.TryGetValue(relation, out list))
            {
                list = new List<ModelObject>();
                map.Add(relation, list);
            }
            return list;
        }

        public override string ToString()
        {
            return this.Get("Name") ?? this.EntityTypeName;
        }
    }

    /// <summary>
    /// Access to the object store.
    /// </summary>
    public class Access
    {
        public const string ApplicationModuleRelation = "torneTec_EIF_ApplicationModule";
        public const string ApplicationRelation = "torneTec_EIF_Application";
        public const string SWModuleRelation = "torneTec_EIF_SWModule";
        public const string OccurrenceRelation = "torneTec_EIF_SWModule_Occurrence";
        public const string LibraryRelation = "torneTec_EIF_LibrarySWModule";

        /// <summary>
        /// Loads the object store from a model file: nested Object elements whose attributes are data
        /// values and whose child elements are relations, holding Object elements or Ref elements (Id).
        /// </summary>
        public Access(string modelFile)
        {
            this.DataAspect = new DataAspect(this);
            this.TransactionAspect = new TransactionAspect();

            XmlDocument document = new XmlDocument();
            document.Load(modelFile);
            Dictionary<XmlElement, ModelObject> created = new Dictionary<XmlElement, ModelObject>();
            Dictionary<string, ModelObject> byId = new Dictionary<string, ModelObject>();
            foreach (XmlElement element in document.GetElementsByTagName("Object"))
            {
                ModelObject o = new ModelObject();
                foreach (XmlAttribute attribute in element.Attributes)
                {
                    o.Values[attribute.Name] = attribute.Value;
                }
                if (element.HasAttribute("Id"))
                {
                    byId.Add(element.GetAttribute("Id"), o);
                }
                created.Add(element, o);
            }
            foreach (KeyValuePair<XmlElement, ModelObject> pair in created)
            {
                foreach (XmlElement relation in pair.Key.ChildNodes.OfType<XmlElement>())
                {
                    foreach (XmlElement child in relation.ChildNodes.OfType<XmlElement>())
                    {
                        ModelObject target = child.Name == "Ref" ? byId[child.GetAttribute("Id")] : created[child];
                        this.Link(pair.Value, relation.Name, target, null);
                    }
                }
            }
            this.Root = created[document.DocumentElement];
        }

        public DataAspect DataAspect { get; private set; }

        public TransactionAspect TransactionAspect { get; private set; }

        /// <summary>The root object of the model.</summary>
        public ModelObject Root { get; private set; }

        /// <summary>The occurrence flags that the host's active filters hide.</summary>
        public uint HiddenFlags { get; set; }

        /// <summary>Whether the GUI shows the object: not deleted and not hidden by a filter.</summary>
        internal bool IsShown(ModelObject o)
        {
            return !this.DataAspect.GetDataAccessor<bool>("IsDeleted").GetValue(o)
                && (this.DataAspect.GetDataAccessor<uint>("Flags").GetValue(o) & this.HiddenFlags) == 0;
        }

        /// <summary>Puts the child into the owner's relation before the follower, or last.</summary>
        internal void Link(ModelObject owner, string relation, ModelObject child, ModelObject follower)
        {
            List<ModelObject> list = owner.Related(relation);
            int index = follower == null ? -1 : list.IndexOf(follower);
            list.Insert(index < 0 ? list.Count : index, child);
            child.Owners(relation).Add(owner);
        }

        internal void Unlink(ModelObject owner, string relation, ModelObject child)
        {
            owner.Related(relation).Remove(child);
            child.Owners(relation).Remove(owner);
        }
    }

    /// <summary>
    /// Data values and relations of the object store.
    /// </summary>
    public class DataAspect
    {
        private readonly Access access;

        internal DataAspect(Access access)
        {
            this.access = access;
        }

        public IDataAccessor<T> GetDataAccessor<T>(string name)
        {
            return new DataAccessor<T>(name);
        }

        /// <summary>
        /// A relation by name ("...Inverse" for the inverse of a relation), or one of the GUI handlers;
        /// the handles are torneTec.EIF.Container instances.
        /// </summary>
        public IRelationAccessor GetRelationAccessor(string name, params object[] handles)
        {
            torneTec.EIF.Container handle = handles.OfType<torneTec.EIF.Container>().FirstOrDefault();
            switch (name)
            {
                case VisibleRelation.Name:
                    return new VisibleRelation(this.access);
                case DeleteHandler.Name:
                    return new DeleteHandler(this.access);
                case ServiceCallsInsertHandler.Name:
                    return new ServiceCallsInsertHandler(this.access, handle == null ? null : handle["InsertPosition"] as string);
                case LibraryObjectsInsertHandler.Name:
                    return new LibraryObjectsInsertHandler(this.access);
            }
            if (name.EndsWith("Inverse"))
            {
                return new ModelRelation(this.access, name.Substring(0, name.Length - "Inverse".Length), true);
            }
            return new ModelRelation(this.access, name, false);
        }

        private class DataAccessor<T> : IDataAccessor<T>
        {
            private readonly string name;

            public DataAccessor(string name)
            {
                this.name = name;
            }

            public T GetValue(IObjectBase o)
            {
                ModelObject mo = o as ModelObject;
                if (mo == null)
                {
                    return default(T);
                }
                if (this.name == "IsMoveable")
                {
                    // nested occurrences move, the top ones (held by a SW module) do not
                    bool moveable = mo.EntityTypeName == Access.OccurrenceRelation
                        && mo.Owners(Access.OccurrenceRelation).Any(owner => owner.EntityTypeName == Access.OccurrenceRelation);
                    return (T)(object)moveable;
                }
                string text = mo.Get(this.name);
                if (text == null)
                {
                    return default(T);
                }
                if (typeof(T) == typeof(uint))
                {
                    return (T)(object)(uint)(Occurrence.Flags)Enum.Parse(typeof(Occurrence.Flags), text);
                }
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Transactions of the object store; the end of the outermost write transaction tells the listeners.
    /// </summary>
    public class TransactionAspect
    {
        private int writeDepth;

        /// <summary>Raised when the outermost write transaction ends.</summary>
        public event EventHandler Changed;

        public IAccessTransaction StartReadTransaction()
        {
            return new Transaction(null);
        }

        public void EndReadTransaction(IAccessTransaction transaction)
        {
            if (!(transaction is Transaction) || ((Transaction)transaction).Name != null)
            {
                throw new ArgumentException("Not a read transaction of this store", "transaction");
            }
        }

        public IAccessTransaction StartWriteTransaction(string name)
        {
            this.writeDepth++;
            return new Transaction(name);
        }

        public void EndWriteTransaction(IAccessTransaction transaction)
        {
            if (this.writeDepth == 0 || !(transaction is Transaction) || ((Transaction)transaction).Name == null)
            {
                throw new ArgumentException("Not an open write transaction of this store", "transaction");
            }
            this.writeDepth--;
            if (this.writeDepth == 0 && this.Changed != null)
            {
                this.Changed(this, EventArgs.Empty);
            }
        }

        private class Transaction : IAccessTransaction
        {
            public Transaction(string name)
            {
                this.Name = name;
            }

            public string Name { get; private set; }
        }
    }

    /// <summary>
    /// The outcome of a relation operation.
    /// </summary>
    public class Result : IResult
    {
        public static readonly Result Ok = new Result(true, "");

        private Result(bool succeeded, string message)
        {
            this.Succeeded = succeeded;
            this.MessageInformation = new MessageInformation(message);
        }

        public bool Succeeded { get; private set; }

        public MessageInformation MessageInformation { get; private set; }

        public static Result Fail(string message)
        {
            return new Result(false, message);
        }
    }
}
