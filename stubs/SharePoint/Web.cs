// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): in-memory
// Web and Site. A Web keeps its lists, folders, users, groups, role definitions and role assignments.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Site : ClientObject
    {
        private readonly Web rootWeb;
        internal Site(Web rootWeb) { this.rootWeb = rootWeb; }
        public Web RootWeb { get { return With(rootWeb); } }
        public string Url { get { return rootWeb.Url; } }
        public string ServerRelativeUrl { get { return rootWeb.ServerRelativeUrl; } }
        public Guid Id { get { return rootWeb.Id; } }
    }

    public class Web : SecurableObject
    {
        internal readonly List<List> ListStore = new List<List>();
        internal readonly List<User> UserStore = new List<User>();
        internal readonly List<Group> GroupStore = new List<Group>();
        internal readonly List<RoleDefinition> RoleDefinitionStore = new List<RoleDefinition>();
        internal readonly List<Field> FieldStore = new List<Field>();
        internal readonly List<ContentType> ContentTypeStore = new List<ContentType>();
        private readonly Folder rootFolder;
        private int lastPrincipalId;

        internal Web(string url)
        {
            Url = url;
            string path = new Uri(url).AbsolutePath.TrimEnd('/');
            ServerRelativeUrl = path.Length == 0 ? "/" : Uri.UnescapeDataString(path);
            Id = Guid.NewGuid();
            Title = ServerRelativeUrl == "/" ? new Uri(url).Host : ServerRelativeUrl.Split('/').Last();
            Created = DateTime.UtcNow;
            AllProperties = new PropertyValues();
            rootFolder = new Folder(this, null, ServerRelativeUrl == "/" ? string.Empty : ServerRelativeUrl);
            OwnWeb = this;
            HasUniqueRoleAssignmentsData = true;
            RoleDefinitionStore.Add(new RoleDefinition(1073741829, "Full Control", RoleType.Administrator, 1));
            RoleDefinitionStore.Add(new RoleDefinition(1073741828, "Design", RoleType.WebDesigner, 2));
            RoleDefinitionStore.Add(new RoleDefinition(1073741830, "Edit", RoleType.Editor, 3));
            RoleDefinitionStore.Add(new RoleDefinition(1073741827, "Contribute", RoleType.Contributor, 4));
            RoleDefinitionStore.Add(new RoleDefinition(1073741826, "Read", RoleType.Reader, 5));
            RoleDefinitionStore.Add(new RoleDefinition(1073741825, "Limited Access", RoleType.Guest, 6));
            OwnerGroup = AddGroup(Title + " Owners", "Full Control");
            MemberGroup = AddGroup(Title + " Members", "Edit");
            VisitorGroup = AddGroup(Title + " Visitors", "Read");
        }

        public Guid Id { get; private set; }
        public string Url { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime Created { get; private set; }
        public PropertyValues AllProperties { get; private set; }
        internal User CurrentUserData { get; set; }
        internal Group OwnerGroup { get; private set; }
        internal Group MemberGroup { get; private set; }
        internal Group VisitorGroup { get; private set; }

        public ListCollection Lists { get { return With(new ListCollection(this)); } }
        public Folder RootFolder { get { return With(rootFolder); } }
        public FolderCollection Folders { get { return RootFolder.Folders; } }
        public UserCollection SiteUsers { get { return With(new UserCollection(this, null)); } }
        public GroupCollection SiteGroups { get { return With(new GroupCollection(this, null)); } }
        public RoleDefinitionCollection RoleDefinitions { get { return With(new RoleDefinitionCollection(this)); } }
        public FieldCollection Fields { get { return With(new FieldCollection(this, null)); } }
        public FieldCollection AvailableFields { get { return Fields; } }
        public ContentTypeCollection ContentTypes { get { return With(new ContentTypeCollection(this, null)); } }
        public ContentTypeCollection AvailableContentTypes { get { return ContentTypes; } }
        public Group AssociatedOwnerGroup { get { return With(OwnerGroup); } }
        public Group AssociatedMemberGroup { get { return With(MemberGroup); } }
        public Group AssociatedVisitorGroup { get { return With(VisitorGroup); } }

        /// <summary>The user set by SharePointStandIn.SetCurrentUser for this site.</summary>
        public User CurrentUser
        {
            get
            {
                if (CurrentUserData != null) return With(CurrentUserData);
                return new User(this, 0, string.Empty, string.Empty, string.Empty)
                {
                    Context = Context,
                    MissingError = "No current user is set for " + Url + " (SharePointStandIn.SetCurrentUser)."
                };
            }
        }

        /// <summary>
        /// Adds the user to the site's users. Without a directory here, a name with '@' (an email or a claims login)
        /// names a user; anything else cannot be found.
        /// </summary>
        public User EnsureUser(string logonName)
        {
            lock (SharePointStandIn.Sync)
            {
                User user = FindUser(logonName);
                if (user == null && logonName != null && logonName.Contains("@"))
                {
                    string email = logonName.Split('|').Last();
                    user = FindOrAddUser("i:0#.f|membership|" + email, email, email.Split('@')[0]);
                }
                if (user != null) return With(user);
            }
            return new User(this, 0, logonName, string.Empty, string.Empty)
            {
                Context = Context,
                MissingError = "The specified user " + logonName + " could not be found."
            };
        }

        public User GetUserById(int userId)
        {
            return SiteUsers.GetById(userId);
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            Folder folder;
            lock (SharePointStandIn.Sync) { folder = FindFolder(serverRelativeUrl); }
            if (folder != null) return With(folder);
            return new Folder(this, null, FullPath(serverRelativeUrl)) { Context = Context, MissingError = "File Not Found." };
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            File file;
            lock (SharePointStandIn.Sync) { file = FindFile(serverRelativeUrl); }
            if (file != null) return With(file);
            string path = FullPath(serverRelativeUrl);
            return new File(null, path.Split('/').Last(), path) { Context = Context, MissingError = "File Not Found." };
        }

        public void Update() { }

        internal int NextPrincipalId() { return ++lastPrincipalId; }

        /// <summary>A server-relative path without a trailing '/'; a relative one is taken from this web's URL.</summary>
        internal string FullPath(string url)
        {
            url = (url ?? string.Empty).Replace('\\', '/');
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = Uri.UnescapeDataString(new Uri(url).AbsolutePath);
            if (!url.StartsWith("/")) url = ServerRelativeUrl.TrimEnd('/') + "/" + url;
            while (url.Contains("//")) url = url.Replace("//", "/");
            return url.Length > 1 ? url.TrimEnd('/') : url;
        }

        internal Folder FindFolder(string url)
        {
            string path = FullPath(url);
            if (string.Equals(path, rootFolder.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase) || path == "/") return rootFolder;
            return rootFolder.Descendants().FirstOrDefault(f => string.Equals(f.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase));
        }

        internal File FindFile(string url)
        {
            string path = FullPath(url);
            int cut = path.LastIndexOf('/');
            Folder parent = FindFolder(cut <= 0 ? "/" : path.Substring(0, cut));
            return parent == null ? null : parent.FileStore.FirstOrDefault(f => string.Equals(f.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase));
        }

        internal User FindUser(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string last = name.Split('|').Last();
            return UserStore.FirstOrDefault(u => string.Equals(u.LoginName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(u.LoginName.Split('|').Last(), last, StringComparison.OrdinalIgnoreCase)
                || string.Equals(u.Email, last, StringComparison.OrdinalIgnoreCase)
                || string.Equals(u.Title, name, StringComparison.OrdinalIgnoreCase));
        }

        internal User FindOrAddUser(string loginName, string email, string title)
        {
            User user = FindUser(loginName) ?? FindUser(email);
            if (user == null)
            {
                if (!string.IsNullOrEmpty(loginName) && !loginName.Contains("|") && loginName.Contains("@")) loginName = "i:0#.f|membership|" + loginName;
                user = new User(this, NextPrincipalId(), loginName ?? email, email ?? string.Empty, title ?? email ?? loginName);
                UserStore.Add(user);
            }
            else
            {
                if (!string.IsNullOrEmpty(email)) user.Email = email;
                if (!string.IsNullOrEmpty(title)) user.Title = title;
            }
            return user;
        }

        private Group AddGroup(string title, string roleName)
        {
            Group group = new Group(this, NextPrincipalId(), title);
            GroupStore.Add(group);
            RoleAssignment assignment = new RoleAssignment(this, group);
            assignment.BindingStore.Add(RoleDefinitionStore.First(r => r.Name == roleName));
            RoleAssignmentStore.Add(assignment);
            return group;
        }
    }

    /// <summary>Property bag of a web or folder.</summary>
    public class PropertyValues : ClientObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { lock (values) { object v; return values.TryGetValue(propertyName, out v) ? v : null; } }
            set { lock (values) { values[propertyName] = value; } }
        }

        public Dictionary<string, object> FieldValues { get { lock (values) { return new Dictionary<string, object>(values); } } }
    }
}
