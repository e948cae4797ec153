// Stand-in for the torneTec foundation library (torneTec.Common.Foundation), which cannot be had:
// functor delegates, Bool3, sets, forests, groups, an extended dictionary, index access and
// depth-first search, and the data helpers of the data server (TorneTec.Hbc.Data.Helpers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using TorneTec.Hbc.Data;
using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.Common.Foundation.FundamentalTypes;

namespace torneTec.Common.Foundation.FundamentalTypes
{
    public delegate R Functor<A, R>(A a);

    public delegate R Functor<A, B, R>(A a, B b);

    public delegate R Functor<A, B, C, R>(A a, B b, C c);

    public delegate void VoidFunctor<A>(A a);

    public delegate void VoidFunctor<A, B>(A a, B b);

    public delegate void VoidFunctor<A, B, C>(A a, B b, C c);

    /// <summary>
    /// A three-valued boolean: True, False or Unknown.
    /// </summary>
    public struct Bool3
    {
        public static readonly Bool3 True = new Bool3(1);
        public static readonly Bool3 False = new Bool3(-1);
        public static readonly Bool3 Unknown = new Bool3(0);

        private readonly int value;

        private Bool3(int value)
        {
            this.value = value;
        }

        public bool IsTrue
        {
            get { return this.value > 0; }
        }

        public bool IsUnknown
        {
            get { return this.value == 0; }
        }

        public static bool operator ==(Bool3 a, Bool3 b)
        {
            return a.value == b.value;
        }

        public static bool operator !=(Bool3 a, Bool3 b)
        {
            return a.value != b.value;
        }

        public override bool Equals(object obj)
        {
            return obj is Bool3 && ((Bool3)obj).value == this.value;
        }

        public override int GetHashCode()
        {
            return this.value;
        }
    }
}

namespace torneTec.Common.Foundation.BasicDataStructureInterfaces
{
    /// <summary>
    /// A set that can be read.
    /// </summary>
    public interface IReadSet<T> : IEnumerable<T>
    {
        bool Contains(T item);
    }

    /// <summary>
    /// Top nodes and the children of each node.
    /// </summary>
    public interface IForest<T>
    {
        IEnumerable<T> TopNodes { get; }

        IEnumerable<T> Children(T node);
    }
}

namespace torneTec.Common.Foundation.BasicDataStructures.Containers
{
    /// <summary>
    /// A set that keeps the order in which its items were added.
    /// </summary>
    public class Set<T> : IReadSet<T>
    {
        private readonly List<T> items = new List<T>();

        public Set()
        {
        }

        public Set(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                this.Add(item);
            }
        }

        public void Add(T item)
        {
            if (!this.items.Contains(item))
            {
                this.items.Add(item);
            }
        }

        public bool Contains(T item)
        {
            return this.items.Contains(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>
    /// A dictionary whose indexer gives the default value, or the result of the default function
    /// (kept where CacheCaculatedValue is set), for a missing key.
    /// </summary>
    public class ExtendedDictionary<K, V>
    {
        private readonly Dictionary<K, V> values = new Dictionary<K, V>();
        private Functor<K, V> defaultFunction;

        public bool CacheCaculatedValue { get; set; }

        public V this[K key]
        {
            get
            {
                V value;
                if (this.values.TryGetValue(key, out value))
                {
                    return value;
                }
                if (this.defaultFunction == null)
                {
                    return default(V);
                }
                value = this.defaultFunction(key);
                if (this.CacheCaculatedValue)
                {
                    this.values[key] = value;
                }
                return value;
            }
            set
            {
                this.values[key] = value;
            }
        }

        public void SetDefaultFunction(Functor<K, V> function)
        {
            this.defaultFunction = function;
        }
    }

    /// <summary>
    /// A group of objects that a tree shows under one node; it is no entity of its own.
    /// </summary>
    public class Group<T> : IObjectBase
    {
        public Group(IEnumerable<IObjectBase> children)
        {
            this.Children = children.ToList();
        }

        public List<IObjectBase> Children { get; private set; }
    }
}

namespace torneTec.Common.Foundation.BasicDataStructures.Enumerable
{
    public static class EnumerableExtensions
    {
        /// <summary>The item at the index, or the default given where there is none.</summary>
        public static T AccessIndex<T>(this IEnumerable<T> items, int index, T defaultValue)
        {
            if (items == null || index < 0)
            {
                return defaultValue;
            }
            foreach (T item in items)
            {
                if (index-- == 0)
                {
                    return item;
                }
            }
            return defaultValue;
        }
    }
}

namespace torneTec.Common.Foundation.GraphAlgorithms
{
    /// <summary>
    /// Depth-first search along a relation: PreVisit (node, parent) for a node with children,
    /// which answers whether to descend; LeafVisit (node, parent) for a node without.
    /// </summary>
    public class DepthFirstSearch<T> where T : class
    {
        public Functor<T, T, bool> PreVisit { get; set; }

        public VoidFunctor<T, T> LeafVisit { get; set; }

        public void Apply(IRelationAccessor relation, IEnumerable<T> roots)
        {
            HashSet<T> visited = new HashSet<T>();
            foreach (T root in roots)
            {
                this.Visit(relation, root, null, visited);
            }
        }

        private void Visit(IRelationAccessor relation, T node, T parent, HashSet<T> visited)
        {
            if (!visited.Add(node))
            {
                return;
            }
            List<T> children = relation.Children(node as IObjectBase).OfType<T>().ToList();
            if (children.Count == 0)
            {
                if (this.LeafVisit != null)
                {
                    this.LeafVisit(node, parent);
                }
                return;
            }
            if (this.PreVisit == null || this.PreVisit(node, parent))
            {
                foreach (T child in children)
                {
                    this.Visit(relation, child, node, visited);
                }
            }
        }
    }
}

namespace TorneTec.Hbc.Data.Helpers.Helpers
{
    /// <summary>
    /// Transactions as IDisposable scopes.
    /// </summary>
    public static class TransactionHelper
    {
        public static IDisposable CreateReadTransaction(Access access)
        {
            IAccessTransaction transaction = access.TransactionAspect.StartReadTransaction();
            return new Scope(() => access.TransactionAspect.EndReadTransaction(transaction));
        }

        public static IDisposable CreateWriteTransaction(Access access, string name)
        {
            IAccessTransaction transaction = access.TransactionAspect.StartWriteTransaction(name);
            return new Scope(() => access.TransactionAspect.EndWriteTransaction(transaction));
        }

        private class Scope : IDisposable
        {
            private Action end;

            public Scope(Action end)
            {
                this.end = end;
            }

            public void Dispose()
            {
                if (this.end != null)
                {
                    this.end();
                    this.end = null;
                }
            }
        }
    }
}

namespace TorneTec.Hbc.Data.Helpers.Misc
{
    /// <summary>
    /// The messages of a result.
    /// </summary>
    public class MessageInformation
    {
        private readonly List<string> messages;

        public MessageInformation(params string[] messages)
        {
            this.messages = messages.ToList();
        }

        /// <summary>The first message, or "" where there is none.</summary>
        public string First
        {
            get { return this.messages.FirstOrDefault() ?? ""; }
        }
    }
}
