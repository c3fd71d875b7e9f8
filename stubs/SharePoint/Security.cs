// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): in-memory
// users, groups, role definitions and role assignments (permissions), with inheritance from the parent object.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client.Utilities;

namespace Microsoft.SharePoint.Client
{
    public enum RoleType { None = 0, Guest = 1, Reader = 2, Contributor = 3, WebDesigner = 4, Administrator = 5, Editor = 6 }

    public enum PermissionKind
    {
        EmptyMask = 0, ViewListItems = 1, AddListItems = 2, EditListItems = 3, DeleteListItems = 4, ApproveItems = 5,
        OpenItems = 6, ViewVersions = 7, DeleteVersions = 8, CancelCheckout = 9, ManagePersonalViews = 10, ManageLists = 12,
        ViewFormPages = 13, Open = 17, ViewPages = 18, AddAndCustomizePages = 19, ApplyThemeAndBorder = 20, ApplyStyleSheets = 21,
        ViewUsageData = 22, CreateSSCSite = 23, ManageSubwebs = 24, CreateGroups = 25, ManagePermissions = 26,
        BrowseDirectories = 27, BrowseUserInfo = 28, AddDelPrivateWebParts = 29, UpdatePersonalWebParts = 30, ManageWeb = 31,
        AnonymousSearchAccessWebLists = 32, UseClientIntegration = 37, UseRemoteAPIs = 38, ManageAlerts = 39, CreateAlerts = 40,
        EditMyUserInfo = 41, EnumeratePermissions = 63, FullMask = 65
    }

    public class BasePermissions
    {
        private readonly HashSet<PermissionKind> kinds = new HashSet<PermissionKind>();
        public void Set(PermissionKind perm) { kinds.Add(perm); }
        public void Clear(PermissionKind perm) { kinds.Remove(perm); }
        public void ClearAll() { kinds.Clear(); }
        public bool Has(PermissionKind perm) { return kinds.Contains(PermissionKind.FullMask) || kinds.Contains(perm); }
    }

    /// <summary>An object with role assignments of its own, or inherited from its parent.</summary>
    public class SecurableObject : ClientObject
    {
        internal readonly List<RoleAssignment> RoleAssignmentStore = new List<RoleAssignment>();
        internal bool HasUniqueRoleAssignmentsData;
        internal Web OwnWeb;

        internal virtual SecurableObject ParentSecurable { get { return null; } }
        internal virtual IEnumerable<SecurableObject> ChildSecurables { get { return Enumerable.Empty<SecurableObject>(); } }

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
        /// Gives the object role assignments of its own (a copy of the inherited ones when asked). CSOM declares this
        /// void; the code also uses its result as the object itself, so it returns the object.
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

        /// <summary>Whether the user holds the permission here, through a role given to the user or to a group of the user.</summary>
        internal bool UserHas(User user, PermissionKind kind)
        {
            lock (SharePointStandIn.Sync)
            {
                return EffectiveOwner.RoleAssignmentStore
                    .Where(ra => ra.Member == user || (ra.Member is Group && ((Group)ra.Member).MemberStore.Contains(user)))
                    .SelectMany(ra => ra.BindingStore).Any(rd => rd.BasePermissions.Has(kind));
            }
        }

        public ClientResult<BasePermissions> GetUserEffectivePermissions(string userName)
        {
            BasePermissions result = new BasePermissions();
            User user = OwnWeb == null ? null : OwnWeb.FindUser(userName);
            if (user != null)
            {
                foreach (PermissionKind kind in Enum.GetValues(typeof(PermissionKind)))
                {
                    if (UserHas(user, kind)) result.Set(kind);
                }
            }
            return new ClientResult<BasePermissions>(result);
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
        public string LoginName { get; internal set; }
        public string Title { get; set; }
        public PrincipalType PrincipalType { get; internal set; }
        public bool IsHiddenInUI { get; set; }
    }

    public class UserIdInfo : ClientValueObject
    {
        public string NameId { get; set; }
        public string NameIdIssuer { get; set; }
    }

    public class User : Principal
    {
        internal User(Web web, int id, string loginName, string email, string title)
            : base(web, id, loginName, title, PrincipalType.User)
        {
            Email = email;
            if (!string.IsNullOrEmpty(loginName) && loginName.Contains("|membership|"))
                UserId = new UserIdInfo { NameId = Guid.NewGuid().ToString("N").Substring(0, 16), NameIdIssuer = "urn:federation:microsoftonline" };
        }

        public string Email { get; set; }
        public bool IsSiteAdmin { get; set; }
        public UserIdInfo UserId { get; private set; }
        public GroupCollection Groups { get { return With(new GroupCollection(OwnWeb, this)); } }

        public void Update() { FailIfMissing(); }
    }

    public class UserCreationInformation
    {
        public string LoginName { get; set; }
        public string Email { get; set; }
        public string Title { get; set; }
    }

    /// <summary>The site's users, or a group's members.</summary>
    public class UserCollection : ClientObjectCollection<User>
    {
        private readonly Web web;
        private readonly Group group;

        internal UserCollection(Web web, Group group)
            : base(() => group == null ? web.UserStore.ToList() : group.MemberStore.ToList())
        {
            this.web = web;
            this.group = group;
        }

        public User Add(UserCreationInformation parameters)
        {
            User user;
            lock (SharePointStandIn.Sync) { user = web.FindOrAddUser(parameters.LoginName, parameters.Email, parameters.Title); }
            return AddUser(user);
        }

        public User AddUser(User user)
        {
            if (group != null && group.FailIfMissing()) return user;
            if (user.FailIfMissing()) return user;
            lock (SharePointStandIn.Sync)
            {
                if (!web.UserStore.Contains(user)) web.UserStore.Add(user);
                if (group != null && !group.MemberStore.Contains(user)) group.MemberStore.Add(user);
            }
            return With(user);
        }

        public User GetByEmail(string emailAddress)
        {
            return Find(u => string.Equals(u.Email, emailAddress, StringComparison.OrdinalIgnoreCase), "User cannot be found.");
        }

        public User GetByLoginName(string loginName)
        {
            return Find(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase), "User cannot be found.");
        }

        public User GetById(int id)
        {
            return Find(u => u.Id == id, "User cannot be found.");
        }

        public void Remove(User user)
        {
            lock (SharePointStandIn.Sync) { Store.Remove(user); }
            Forget(user);
        }

        public void RemoveById(int id)
        {
            User user = GetById(id);
            if (!user.ServerObjectIsNull) Remove(user);
        }

        public void RemoveByLoginName(string loginName)
        {
            User user = GetByLoginName(loginName);
            if (!user.ServerObjectIsNull) Remove(user);
        }

        private List<User> Store { get { return group == null ? web.UserStore : group.MemberStore; } }

        private User Find(Func<User, bool> match, string error)
        {
            User user;
            lock (SharePointStandIn.Sync) { user = Store.FirstOrDefault(match); }
            if (user != null) return With(user);
            return new User(web, 0, string.Empty, string.Empty, string.Empty) { Context = Context, MissingError = error };
        }
    }

    public class Group : Principal
    {
        internal readonly List<User> MemberStore = new List<User>();

        internal Group(Web web, int id, string title) : base(web, id, title, title, PrincipalType.SharePointGroup) { }

        public string Description { get; set; }
        public Principal Owner { get; set; }
        public string OwnerTitle { get { return Owner == null ? string.Empty : Owner.Title; } }
        public bool AllowMembersEditMembership { get; set; }
        public bool AllowRequestToJoinLeave { get; set; }
        public bool OnlyAllowMembersViewMembership { get; set; }
        public UserCollection Users { get { return With(new UserCollection(OwnWeb, this)); } }

        public void Update() { FailIfMissing(); }
    }

    public class GroupCreationInformation
    {
        public string Title { get; set; }
        public string Description { get; set; }
    }

    /// <summary>The site's groups, or the groups a user belongs to.</summary>
    public class GroupCollection : ClientObjectCollection<Group>
    {
        private readonly Web web;

        internal GroupCollection(Web web, User user)
            : base(() => web.GroupStore.Where(g => user == null || g.MemberStore.Contains(user)).ToList())
        {
            this.web = web;
        }

        public Group Add(GroupCreationInformation parameters)
        {
            lock (SharePointStandIn.Sync)
            {
                if (web.GroupStore.Any(g => string.Equals(g.Title, parameters.Title, StringComparison.OrdinalIgnoreCase)))
                {
                    Context.Fail("The specified name is already in use.");
                    return new Group(web, 0, parameters.Title) { Context = Context, MissingError = "The specified name is already in use." };
                }
                Group group = new Group(web, web.NextPrincipalId(), parameters.Title) { Description = parameters.Description, Owner = web.CurrentUserData };
                web.GroupStore.Add(group);
                return With(group);
            }
        }

        public Group GetByName(string name)
        {
            return Find(g => string.Equals(g.Title, name, StringComparison.OrdinalIgnoreCase));
        }

        public Group GetById(int id)
        {
            return Find(g => g.Id == id);
        }

        public void Remove(Group group)
        {
            lock (SharePointStandIn.Sync) { web.GroupStore.Remove(group); }
            Forget(group);
        }

        public void RemoveById(int id)
        {
            Group group = GetById(id);
            if (!group.ServerObjectIsNull) Remove(group);
        }

        public void RemoveByLoginName(string loginName)
        {
            Group group = GetByName(loginName);
            if (!group.ServerObjectIsNull) Remove(group);
        }

        private Group Find(Func<Group, bool> match)
        {
            Group group;
            lock (SharePointStandIn.Sync) { group = web.GroupStore.FirstOrDefault(match); }
            if (group != null) return With(group);
            return new Group(web, 0, string.Empty) { Context = Context, MissingError = "Group cannot be found." };
        }
    }

    public class RoleDefinition : ClientObject
    {
        internal RoleDefinition(int id, string name, RoleType type, int order)
        {
            Id = id;
            Name = name;
            RoleTypeKind = type;
            Order = order;
            BasePermissions = new BasePermissions();
            PermissionKind[] reader = { PermissionKind.ViewListItems, PermissionKind.OpenItems, PermissionKind.ViewVersions, PermissionKind.ViewFormPages,
                PermissionKind.Open, PermissionKind.ViewPages, PermissionKind.BrowseUserInfo, PermissionKind.UseClientIntegration, PermissionKind.UseRemoteAPIs, PermissionKind.CreateAlerts };
            PermissionKind[] contributor = { PermissionKind.AddListItems, PermissionKind.EditListItems, PermissionKind.DeleteListItems, PermissionKind.DeleteVersions,
                PermissionKind.BrowseDirectories, PermissionKind.EditMyUserInfo, PermissionKind.ManagePersonalViews };
            if (type == RoleType.Administrator) BasePermissions.Set(PermissionKind.FullMask);
            if (type == RoleType.Guest) BasePermissions.Set(PermissionKind.Open);
            if (type == RoleType.Reader || type == RoleType.Contributor || type == RoleType.Editor || type == RoleType.WebDesigner)
                foreach (PermissionKind kind in reader) BasePermissions.Set(kind);
            if (type == RoleType.Contributor || type == RoleType.Editor || type == RoleType.WebDesigner)
                foreach (PermissionKind kind in contributor) BasePermissions.Set(kind);
            if (type == RoleType.Editor || type == RoleType.WebDesigner) BasePermissions.Set(PermissionKind.ManageLists);
            if (type == RoleType.WebDesigner) BasePermissions.Set(PermissionKind.AddAndCustomizePages);
        }

        public int Id { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public RoleType RoleTypeKind { get; private set; }
        public int Order { get; set; }
        public bool Hidden { get; set; }
        public BasePermissions BasePermissions { get; set; }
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

        public RoleDefinition GetById(int id)
        {
            return Find(r => r.Id == id);
        }

        private RoleDefinition Find(Func<RoleDefinition, bool> match)
        {
            RoleDefinition definition;
            lock (SharePointStandIn.Sync) { definition = web.RoleDefinitionStore.FirstOrDefault(match); }
            if (definition != null) return With(definition);
            return new RoleDefinition(0, string.Empty, RoleType.None, 0) { Context = Context, MissingError = "Cannot find the role definition." };
        }
    }

    /// <summary>The role definitions of one role assignment, or a new set to hand to RoleAssignmentCollection.Add.</summary>
    public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition>
    {
        private readonly List<RoleDefinition> store;

        public RoleDefinitionBindingCollection(ClientRuntimeContext context) : this(new List<RoleDefinition>())
        {
            Context = context;
        }

        internal RoleDefinitionBindingCollection(List<RoleDefinition> store) : base(() => store.ToList())
        {
            this.store = store;
        }

        internal List<RoleDefinition> Store { get { return store; } }

        public void Add(RoleDefinition roleDefinition)
        {
            if (roleDefinition.FailIfMissing()) return;
            lock (SharePointStandIn.Sync) { if (!store.Contains(roleDefinition)) store.Add(roleDefinition); }
            ((IRefreshable)this).Refresh();
        }

        public void Remove(RoleDefinition roleDefinition)
        {
            lock (SharePointStandIn.Sync) { store.Remove(roleDefinition); }
            ((IRefreshable)this).Refresh();
        }

        public void RemoveAll()
        {
            lock (SharePointStandIn.Sync) { store.Clear(); }
            ((IRefreshable)this).Refresh();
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
        public int PrincipalId { get { return Member.Id; } }
        public RoleDefinitionBindingCollection RoleDefinitionBindings { get { return With(new RoleDefinitionBindingCollection(BindingStore)); } }

        public void Update() { FailIfMissing(); }

        public void DeleteObject()
        {
            if (FailIfMissing()) return;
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

        public RoleAssignment Add(Principal principal, RoleDefinitionBindingCollection roleBindings)
        {
            if (owner.FailIfMissing() || principal.FailIfMissing()) return new RoleAssignment(owner, principal) { Context = Context };
            lock (SharePointStandIn.Sync)
            {
                if (!owner.HasUniqueRoleAssignmentsData)
                {
                    Context.Fail("This operation is not allowed on an object that inherits permissions.");
                    return new RoleAssignment(owner, principal) { Context = Context };
                }
                RoleAssignment assignment = owner.RoleAssignmentStore.FirstOrDefault(ra => ra.Member == principal);
                if (assignment == null)
                {
                    assignment = new RoleAssignment(owner, principal);
                    owner.RoleAssignmentStore.Add(assignment);
                }
                foreach (RoleDefinition definition in roleBindings.Store)
                {
                    if (!assignment.BindingStore.Contains(definition)) assignment.BindingStore.Add(definition);
                }
                ((IRefreshable)this).Refresh();
                return With(assignment);
            }
        }

        public RoleAssignment GetByPrincipal(Principal principalToFind)
        {
            return Find(ra => ra.Member == principalToFind || (principalToFind.Id != 0 && ra.Member.Id == principalToFind.Id),
                "Can not find the principal with id: " + principalToFind.Id + ".");
        }

        public RoleAssignment GetByPrincipalId(int principalId)
        {
            return Find(ra => ra.Member.Id == principalId, "Can not find the principal with id: " + principalId + ".");
        }

        private RoleAssignment Find(Func<RoleAssignment, bool> match, string error)
        {
            RoleAssignment assignment;
            lock (SharePointStandIn.Sync) { assignment = owner.EffectiveOwner.RoleAssignmentStore.FirstOrDefault(match); }
            if (assignment != null) return With(assignment);
            return new RoleAssignment(owner, new Principal(owner.OwnWeb, 0, string.Empty, string.Empty, PrincipalType.None)) { Context = Context, MissingError = error };
        }
    }
}
