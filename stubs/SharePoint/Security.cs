// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): in-memory
// users, groups, role definitions and role assignments (permissions), inherited from the parent object until broken.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client.Utilities;

namespace Microsoft.SharePoint.Client
{
    public enum RoleType { None = 0, Guest = 1, Reader = 2, Contributor = 3, WebDesigner = 4, Administrator = 5, Editor = 6 }

    /// <summary>An object with role assignments of its own, or inherited from its parent.</summary>
    public class SecurableObject : ClientObject
    {
        internal readonly List<RoleAssignment> RoleAssignmentStore = new List<RoleAssignment>();
        internal bool HasUniqueRoleAssignmentsData;
        internal Web OwnWeb;

        internal virtual SecurableObject ParentSecurable { get { return null; } }
        internal virtual IEnumerable<SecurableObject> ChildSecurables { get { return Enumerable.Empty<SecurableObject>(); } }

        /// <summary>The object whose role assignments are in force here.</summary>
        internal SecurableObject EffectiveOwner
        {
            get
            {
                SecurableObject owner = this;
                while (!owner.HasUniqueRoleAssignmentsData && owner.ParentSecurable != null) owner = owner.ParentSecurable;
                return owner;
            }
        }

        public bool HasUniqueRoleAssignments { get { return HasUniqueRoleAssignmentsData; } }

        public RoleAssignmentCollection RoleAssignments { get { return With(new RoleAssignmentCollection(this)); } }

        /// <summary>
        /// Gives the object role assignments of its own (a copy of the inherited ones if asked); clearSubscopes makes
        /// the objects beneath inherit again. CSOM declares this void; the code also uses its result as the object
        /// itself, so it returns the object.
        /// </summary>
        public SecurableObject BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes)
        {
            if (FailIfMissing()) return this;
            lock (SharePointStandIn.Sync)
            {
                if (!HasUniqueRoleAssignmentsData)
                {
                    if (copyRoleAssignments)
                    {
                        foreach (RoleAssignment inherited in EffectiveOwner.RoleAssignmentStore)
                        {
                            RoleAssignment copy = new RoleAssignment(this, inherited.Member);
                            copy.BindingStore.AddRange(inherited.BindingStore);
                            RoleAssignmentStore.Add(copy);
                        }
                    }
                    HasUniqueRoleAssignmentsData = true;
                }
                if (clearSubscopes)
                {
                    foreach (SecurableObject child in ChildSecurables) child.ResetInheritance();
                }
            }
            return this;
        }

        public void ResetRoleInheritance()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync) { ResetInheritance(); }
        }

        private void ResetInheritance()
        {
            if (ParentSecurable == null) return;
            RoleAssignmentStore.Clear();
            HasUniqueRoleAssignmentsData = false;
        }
    }

    public class Principal : ClientObject
    {
        internal Web OwnWeb;

        internal Principal(Web web, int id, string loginName, string title, PrincipalType type)
        {
            OwnWeb = web;
            Id = id;
            LoginName = loginName;
            Title = title;
            PrincipalType = type;
        }

        public int Id { get; private set; }
        public string LoginName { get; private set; }
        public string Title { get; set; }
        public PrincipalType PrincipalType { get; private set; }
    }

    public class UserIdInfo : ClientValueObject
    {
        public string NameId { get; internal set; }
    }

    public class User : Principal
    {
        /// <summary>A user signed in through the directory (a "membership" claims login) has a UserId, as in SharePoint Online.</summary>
        internal User(Web web, int id, string loginName, string email, string title)
            : base(web, id, loginName, title, PrincipalType.User)
        {
            Email = email;
            // The NameId is a random 16-character hex string made when this object is built, not
            // an id read from a directory as in SharePoint Online.
            if (loginName != null && loginName.Contains("|membership|")) UserId = new UserIdInfo { NameId = Guid.NewGuid().ToString("N").Substring(0, 16) };
        }

        public string Email { get; set; }
        public bool IsSiteAdmin { get; set; }
        public UserIdInfo UserId { get; private set; }

        /// <summary>
        /// Only reports a missing user here: property changes are already in force in memory, while
        /// CSOM's Update queues them to be sent on the next ExecuteQuery.
        /// </summary>
        public void Update() { FailIfMissing(); }
    }

    /// <summary>The site's users, or a group's members.</summary>
    public class UserCollection : ClientObjectCollection<User>
    {
        private readonly Web web;
        private readonly Group group;

        internal UserCollection(Web web, Group group) : base(() => (group == null ? web.UserStore : group.MemberStore).ToList())
        {
            this.web = web;
            this.group = group;
        }

        private List<User> Store { get { return group == null ? web.UserStore : group.MemberStore; } }

        public User AddUser(User user)
        {
            if (FailIfMissing() || user.FailIfMissing()) return user;
            lock (SharePointStandIn.Sync)
            {
                if (!web.UserStore.Contains(user)) web.UserStore.Add(user);
                if (!Store.Contains(user)) Store.Add(user);
            }
            Refresh();
            return With(user);
        }

        public void Remove(User user)
        {
            if (FailIfMissing() || user.FailIfMissing()) return;
            // The member leaves the store at once, while CSOM's Remove only queues the removal
            // until ExecuteQuery.
            lock (SharePointStandIn.Sync) { Store.Remove(user); }
            Forget(user);
        }

        public User GetByLoginName(string loginName)
        {
            User user;
            lock (SharePointStandIn.Sync) { user = Store.FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase)); }
            if (user != null) return With(user);
            return new User(web, 0, loginName, string.Empty, string.Empty) { Context = Context, MissingError = "User cannot be found." };
        }
    }

    public class Group : Principal
    {
        internal readonly List<User> MemberStore = new List<User>();

        internal Group(Web web, int id, string title) : base(web, id, title, title, PrincipalType.SharePointGroup) { }

        public Principal Owner { get; set; }
        public UserCollection Users { get { return With(new UserCollection(OwnWeb, this)); } }

        /// <summary>
        /// As with User.Update, nothing is queued: the stub only reports a missing group, and
        /// changes to Title or Owner are already in force.
        /// </summary>
        public void Update() { FailIfMissing(); }
    }

    public class GroupCollection : ClientObjectCollection<Group>
    {
        private readonly Web web;

        internal GroupCollection(Web web) : base(() => web.GroupStore.ToList()) { this.web = web; }

        public Group GetByName(string name)
        {
            Group group;
            lock (SharePointStandIn.Sync) { group = web.GroupStore.FirstOrDefault(g => string.Equals(g.Title, name, StringComparison.OrdinalIgnoreCase)); }
            if (group != null) return With(group);
            return new Group(web, 0, name) { Context = Context, MissingError = "Group cannot be found." };
        }
    }

    public class RoleDefinition : ClientObject
    {
        internal RoleDefinition(int id, string name, RoleType type)
        {
            Id = id;
            Name = name;
            RoleTypeKind = type;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public RoleType RoleTypeKind { get; private set; }
    }

    public class RoleDefinitionCollection : ClientObjectCollection<RoleDefinition>
    {
        private readonly Web web;

        internal RoleDefinitionCollection(Web web) : base(() => web.RoleDefinitionStore.ToList()) { this.web = web; }

        public RoleDefinition GetByType(RoleType roleType)
        {
            return Find(r => r.RoleTypeKind == roleType);
        }

        public RoleDefinition GetByName(string name)
        {
            return Find(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private RoleDefinition Find(Func<RoleDefinition, bool> match)
        {
            RoleDefinition definition;
            lock (SharePointStandIn.Sync) { definition = web.RoleDefinitionStore.FirstOrDefault(match); }
            if (definition != null) return With(definition);
            return new RoleDefinition(0, string.Empty, RoleType.None) { Context = Context, MissingError = "Cannot find the role definition." };
        }
    }

    /// <summary>The role definitions of one role assignment, or a new set to hand to RoleAssignmentCollection.Add.</summary>
    public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition>
    {
        internal readonly List<RoleDefinition> Store;

        public RoleDefinitionBindingCollection(ClientRuntimeContext context) : this(new List<RoleDefinition>())
        {
            Context = context;
        }

        internal RoleDefinitionBindingCollection(List<RoleDefinition> store) : base(() => store.ToList())
        {
            Store = store;
        }

        public void Add(RoleDefinition roleDefinition)
        {
            if (FailIfMissing() || roleDefinition.FailIfMissing()) return;
            // The role definition joins the binding store at once, not on the next ExecuteQuery as
            // in CSOM.
            lock (SharePointStandIn.Sync) { if (!Store.Contains(roleDefinition)) Store.Add(roleDefinition); }
            Refresh();
        }

        public void Remove(RoleDefinition roleDefinition)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync) { Store.Remove(roleDefinition); }
            Forget(roleDefinition);
        }
    }

    public class RoleAssignment : ClientObject
    {
        private readonly SecurableObject owner;
        internal readonly List<RoleDefinition> BindingStore = new List<RoleDefinition>();

        internal RoleAssignment(SecurableObject owner, Principal member)
        {
            this.owner = owner;
            Member = member;
        }

        public Principal Member { get; private set; }

        /// <summary>Changes made through RoleDefinitionBindings are kept at once; Update has nothing left to do.</summary>
        public RoleDefinitionBindingCollection RoleDefinitionBindings { get { return With(new RoleDefinitionBindingCollection(BindingStore)); } }

        public void Update() { FailIfMissing(); }

        public void DeleteObject()
        {
            if (FailIfMissing()) return;
            // The assignment is taken off its owner at once, where CSOM's DeleteObject only queues
            // the delete for the next ExecuteQuery.
            lock (SharePointStandIn.Sync) { owner.RoleAssignmentStore.Remove(this); }
            RemoveFromParentCollection();
        }
    }

    /// <summary>The role assignments in force on an object: its own, or its parent's while it inherits them.</summary>
    public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment>
    {
        private readonly SecurableObject owner;

        internal RoleAssignmentCollection(SecurableObject owner) : base(() => owner.EffectiveOwner.RoleAssignmentStore.ToList())
        {
            this.owner = owner;
        }

        /// <summary>Gives the principal the roles here (added to the roles it already has); the object must not inherit.</summary>
        public RoleAssignment Add(Principal principal, RoleDefinitionBindingCollection roleBindings)
        {
            RoleAssignment assignment = new RoleAssignment(owner, principal) { Context = Context };
            if (FailIfMissing() || principal.FailIfMissing() || roleBindings.FailIfMissing()) return assignment;
            lock (SharePointStandIn.Sync)
            {
                if (!owner.HasUniqueRoleAssignmentsData)
                {
                    Report("This operation is not allowed on an object that inherits permissions.");
                    return assignment;
                }
                assignment = owner.RoleAssignmentStore.FirstOrDefault(ra => ra.Member == principal) ?? assignment;
                // The new or merged assignment is stored at once, while CSOM sends the add only on
                // ExecuteQuery.
                if (!owner.RoleAssignmentStore.Contains(assignment)) owner.RoleAssignmentStore.Add(assignment);
                foreach (RoleDefinition definition in roleBindings.Store)
                {
                    if (!assignment.BindingStore.Contains(definition)) assignment.BindingStore.Add(definition);
                }
            }
            Refresh();
            return With(assignment);
        }

        public RoleAssignment GetByPrincipal(Principal principalToFind)
        {
            return Find(ra => ra.Member == principalToFind, principalToFind.Id);
        }

        public RoleAssignment GetByPrincipalId(int principalId)
        {
            return Find(ra => ra.Member.Id == principalId, principalId);
        }

        private RoleAssignment Find(Func<RoleAssignment, bool> match, int principalId)
        {
            RoleAssignment assignment;
            lock (SharePointStandIn.Sync) { assignment = owner.EffectiveOwner.RoleAssignmentStore.FirstOrDefault(match); }
            if (assignment != null) return With(assignment);
            return new RoleAssignment(owner, new Principal(owner.OwnWeb, principalId, string.Empty, string.Empty, PrincipalType.None))
            {
                Context = Context,
                MissingError = "Can not find the principal with id: " + principalId + "."
            };
        }
    }
}
