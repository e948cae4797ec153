// Stand-in for the relations and GUI handler relations of the torneTec EIF data server:
// model relations and their inverses, the visible objects of the GUI, delete, the insertion of
// service calls and the insertion of library objects into the configuration.
using System.Collections.Generic;
using System.Linq;

namespace TorneTec.Hbc.Data
{
    /// <summary>
    /// A relation accessor that supports nothing but what a subclass overrides.
    /// </summary>
    internal class RelationAccessor : IRelationAccessor
    {
        protected readonly Access access;

        protected RelationAccessor(Access access)
        {
            this.access = access;
        }

        public virtual IEnumerable<IObjectBase> Children(IObjectBase o)
        {
            return Enumerable.Empty<IObjectBase>();
        }

        public virtual IResult CanRemove(IObjectBase o, IObjectBase parent)
        {
            return NotSupported(o);
        }

        public virtual IResult Remove(IObjectBase o, IObjectBase parent)
        {
            return NotSupported(o);
        }

        public virtual IResult CanAdd(IObjectBase o)
        {
            return NotSupported(o);
        }

        public virtual IResult CanAdd(IObjectBase o, IObjectBase parent, IObjectBase other)
        {
            return NotSupported(o);
        }

        public virtual IResult Add(IObjectBase o, IObjectBase parent, IObjectBase other)
        {
            return NotSupported(o);
        }

        protected static Result NotSupported(IObjectBase o)
        {
            return Result.Fail("The operation is not supported for '" + o + "'");
        }
    }

    /// <summary>
    /// A named relation of the model, or its inverse.
    /// </summary>
    internal class ModelRelation : RelationAccessor
    {
        private readonly string relation;
        private readonly bool inverse;

        public ModelRelation(Access access, string relation, bool inverse)
            : base(access)
        {
            this.relation = relation;
            this.inverse = inverse;
        }

        public override IEnumerable<IObjectBase> Children(IObjectBase o)
        {
            ModelObject mo = o as ModelObject;
            if (mo == null)
            {
                return Enumerable.Empty<IObjectBase>();
            }
            return (this.inverse ? mo.Owners(this.relation) : mo.Related(this.relation)).ToList();
        }
    }

    /// <summary>
    /// The children that the GUI shows: a library shows its SW modules; an application module shows its application; an application
    /// its SW modules, then the top occurrences of each; an occurrence its nested occurrences.
    /// Deleted objects and those hidden by a filter are left out.
    /// </summary>
    internal class VisibleRelation : RelationAccessor
    {
        public const string Name = "torneTec_EIF_GUIHandler_Objects_Visible";

        public VisibleRelation(Access access)
            : base(access)
        {
        }

        public override IEnumerable<IObjectBase> Children(IObjectBase o)
        {
            ModelObject mo = o as ModelObject;
            IEnumerable<ModelObject> children = Enumerable.Empty<ModelObject>();
            if (mo == null)
            {
                return children;
            }
            switch (mo.EntityTypeName)
            {
                case "torneTec_EIF_Library":
                    children = mo.Related(Access.LibraryRelation);
                    break;
                case "torneTec_EIF_ApplicationModule":
                    children = mo.Related(Access.ApplicationRelation);
                    break;
                case "torneTec_EIF_Application":
                    List<ModelObject> modules = mo.Related(Access.SWModuleRelation);
                    children = modules.Concat(modules.SelectMany(m => m.Related(Access.OccurrenceRelation)));
                    break;
                case Access.OccurrenceRelation:
                    children = mo.Related(Access.OccurrenceRelation);
                    break;
            }
            return children.Where(this.access.IsShown).ToList();
        }
    }

    /// <summary>
    /// Deletes an object from its parent: refuses an object with no parent; unlinks it from the
    /// parent, or from the SW module or occurrence that it hangs from where the parent shown is
    /// its application, and marks it deleted.
    /// </summary>
    internal class DeleteHandler : RelationAccessor
    {
        public const string Name = "torneTec_EIF_GUIHandler_Delete";

        public DeleteHandler(Access access)
            : base(access)
        {
        }

        public override IResult CanRemove(IObjectBase o, IObjectBase parent)
        {
            if (!(o is ModelObject) || !(parent is ModelObject))
            {
                return Result.Fail("'" + o + "' has no parent to be deleted from");
            }
            return Result.Ok;
        }

        public override IResult Remove(IObjectBase o, IObjectBase parent)
        {
            IResult result = this.CanRemove(o, parent);
            if (!result.Succeeded)
            {
                return result;
            }
            ModelObject mo = (ModelObject)o;
            ModelObject owner = (ModelObject)parent;
            string relation = new[] { Access.ApplicationRelation, Access.SWModuleRelation, Access.OccurrenceRelation }
                .FirstOrDefault(r => owner.Related(r).Contains(mo));
            if (relation == null)
            {
                relation = Access.OccurrenceRelation;
                owner = mo.Owners(relation).FirstOrDefault();
            }
            if (owner != null)
            {
                this.access.Unlink(owner, relation, mo);
            }
            mo.Values["IsDeleted"] = "True";
            return Result.Ok;
        }
    }

    /// <summary>
    /// Inserts calls of service SW modules beside an occurrence. Its children are the service SW
    /// modules of an application; InsertPosition of the handle says "Above", "Below" or "" for both.
    /// </summary>
    internal class ServiceCallsInsertHandler : RelationAccessor
    {
        public const string Name = "torneTec_EIF_Servicehandler_ACM_dsEcu_FunctionCalls_Insert";
        private const string ServiceRelation = "torneTec_EIF_ServiceSWModule";
        private const string CalledRelation = "torneTec_EIF_CalledSWModule";

        private readonly string insertPosition;

        public ServiceCallsInsertHandler(Access access, string insertPosition)
            : base(access)
        {
            this.insertPosition = insertPosition;
        }

        public override IEnumerable<IObjectBase> Children(IObjectBase o)
        {
            ModelObject mo = o as ModelObject;
            return mo == null ? Enumerable.Empty<IObjectBase>() : mo.Related(ServiceRelation).ToList();
        }

        public override IResult CanAdd(IObjectBase o, IObjectBase parent, IObjectBase serviceModule)
        {
            ModelObject mo = o as ModelObject;
            if (mo == null || mo.EntityTypeName != Access.OccurrenceRelation)
            {
                return Result.Fail("Service calls are not supported for '" + o + "'");
            }
            if (mo.Related(CalledRelation).Any())
            {
                return Result.Fail("'" + o + "' is a service call itself");
            }
            return Result.Ok;
        }

        public override IResult Add(IObjectBase o, IObjectBase parent, IObjectBase serviceModule)
        {
            IResult result = this.CanAdd(o, parent, serviceModule);
            if (!result.Succeeded)
            {
                return result;
            }
            ModelObject mo = (ModelObject)o;
            ModelObject owner = mo.Owners(Access.OccurrenceRelation).First();
            List<ModelObject> siblings = owner.Related(Access.OccurrenceRelation);
            if (this.insertPosition != "Below")
            {
                this.access.Link(owner, Access.OccurrenceRelation, this.CreateCall((ModelObject)serviceModule), mo);
            }
            if (this.insertPosition != "Above")
            {
                int index = siblings.IndexOf(mo);
                ModelObject follower = index + 1 < siblings.Count ? siblings[index + 1] : null;
                this.access.Link(owner, Access.OccurrenceRelation, this.CreateCall((ModelObject)serviceModule), follower);
            }
            return Result.Ok;
        }

        private ModelObject CreateCall(ModelObject serviceModule)
        {
            ModelObject call = new ModelObject();
            call.Values["EntityTypeName"] = Access.OccurrenceRelation;
            call.Values["Name"] = serviceModule.Get("Name");
            this.access.Link(call, CalledRelation, serviceModule, null);
            return call;
        }
    }

    /// <summary>
    /// Adds SW modules of the library to an application of the configuration.
    /// </summary>
    internal class LibraryObjectsInsertHandler : RelationAccessor
    {
        public const string Name = "torneTec_EIF_GUIHandler_ACM_LibraryObjects_Insert";

        public LibraryObjectsInsertHandler(Access access)
            : base(access)
        {
        }

        public override IResult CanAdd(IObjectBase o)
        {
            ModelObject mo = o as ModelObject;
            if (mo == null || mo.EntityTypeName != Access.SWModuleRelation || !mo.Owners(Access.LibraryRelation).Any())
            {
                return Result.Fail("Adding '" + o + "' to the configuration is not supported");
            }
            if (mo.Owners(Access.SWModuleRelation).Any())
            {
                return Result.Fail("'" + o + "' is already in the configuration");
            }
            return Result.Ok;
        }

        /// <summary>Puts the SW module into the application before the follower, or last; without an
        /// application, into the configuration's first one.</summary>
        public override IResult Add(IObjectBase o, IObjectBase application, IObjectBase follower)
        {
            IResult result = this.CanAdd(o);
            if (!result.Succeeded)
            {
                return result;
            }
            ModelObject target = application as ModelObject
                ?? this.access.Root.Related(Access.ApplicationModuleRelation).SelectMany(m => m.Related(Access.ApplicationRelation)).First();
            this.access.Link(target, Access.SWModuleRelation, (ModelObject)o, follower as ModelObject);
            return Result.Ok;
        }
    }
}
