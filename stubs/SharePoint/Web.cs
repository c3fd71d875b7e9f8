// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): the
// in-memory Web, which keeps its lists, folders, users, groups, role definitions and role assignments.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Web : SecurableObject
    {
        internal readonly List<List> ListStore = new List<List>();
        internal readonly List<User> UserStore = new List<User>();
        internal readonly List<Group> GroupStore = new List<Group>();
        internal readonly List<RoleDefinition> RoleDefinitionStore = new List<RoleDefinition>();
        internal readonly Folder RootFolderData;
        internal Taxonomy.TermStore TermStoreData;
        private int lastPrincipalId;

        /// <summary>A new site: its root folder, SharePoint's role definitions, and its owners', members' and visitors' groups.</summary>
        internal Web(string url)
        {
            Url = url;
            string path = Uri.UnescapeDataString(new Uri(url).AbsolutePath.TrimEnd('/'));
            ServerRelativeUrl = path.Length == 0 ? "/" : path;
            // The title is the URL's last path segment, or the host for a root site. On SharePoint
            // it is whatever title the site was given.
            Title = path.Length == 0 ? new Uri(url).Host : path.Split('/').Last();
            RootFolderData = new Folder(this, null, path);
            OwnWeb = this;
            HasUniqueRoleAssignmentsData = true;
            RoleDefinitionStore.Add(new RoleDefinition(1073741829, "Full Control", RoleType.Administrator));
            RoleDefinitionStore.Add(new RoleDefinition(1073741828, "Design", RoleType.WebDesigner));
            RoleDefinitionStore.Add(new RoleDefinition(1073741830, "Edit", RoleType.Editor));
            RoleDefinitionStore.Add(new RoleDefinition(1073741827, "Contribute", RoleType.Contributor));
            RoleDefinitionStore.Add(new RoleDefinition(1073741826, "Read", RoleType.Reader));
            RoleDefinitionStore.Add(new RoleDefinition(1073741825, "Limited Access", RoleType.Guest));
            OwnerGroup = AddGroup(Title + " Owners", RoleType.Administrator);
            MemberGroup = AddGroup(Title + " Members", RoleType.Editor);
            VisitorGroup = AddGroup(Title + " Visitors", RoleType.Reader);
            foreach (Group group in GroupStore) group.Owner = OwnerGroup;
        }

        public string Url { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public string Title { get; set; }
        internal User CurrentUserData { get; set; }
        internal Group OwnerGroup { get; private set; }
        internal Group MemberGroup { get; private set; }
        internal Group VisitorGroup { get; private set; }

        public ListCollection Lists { get { return With(new ListCollection(this)); } }
        public UserCollection SiteUsers { get { return With(new UserCollection(this, null)); } }
        public GroupCollection SiteGroups { get { return With(new GroupCollection(this)); } }
        public RoleDefinitionCollection RoleDefinitions { get { return With(new RoleDefinitionCollection(this)); } }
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
        /// Makes the user a user of the site. Without a directory here, a name with '@' (an email, or a claims login
        /// ending in one) names a user; anything else cannot be found.
        /// </summary>
        public User EnsureUser(string logonName)
        {
            lock (SharePointStandIn.Sync)
            {
                User user = FindUser(logonName);
                if (user == null && logonName != null && logonName.Contains("@"))
                {
                    string email = logonName.Split('|').Last().Trim();
                    user = FindOrAddUser(logonName.Contains("|") ? logonName : "i:0#.f|membership|" + email, email, email.Split('@')[0]);
                }
                if (user != null) return With(user);
            }
            return new User(this, 0, logonName, string.Empty, string.Empty)
            {
                Context = Context,
                MissingError = "The specified user " + logonName + " could not be found."
            };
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
            return new File(null, FullPath(serverRelativeUrl)) { Context = Context, MissingError = "File Not Found." };
        }

        internal int NextPrincipalId() { return ++lastPrincipalId; }

        /// <summary>A server-relative path without a trailing '/'; a relative one is taken from this web's URL.</summary>
        internal string FullPath(string url)
        {
            url = (url ?? string.Empty).Replace('\\', '/');
            if (url.Contains("://")) url = Uri.UnescapeDataString(new Uri(url).AbsolutePath);
            if (!url.StartsWith("/")) url = ServerRelativeUrl.TrimEnd('/') + "/" + url;
            while (url.Contains("//")) url = url.Replace("//", "/");
            return url.Length > 1 ? url.TrimEnd('/') : url;
        }

        /// <summary>The folder at the URL; a URL without a leading '/' is looked for under this web, then under the host's root.</summary>
        internal Folder FindFolder(string url)
        {
            Folder folder = FindFolderAt(FullPath(url));
            if (folder == null && url != null && !url.StartsWith("/") && !url.Contains("://")) folder = FindFolderAt(FullPath("/" + url));
            return folder;
        }

        internal File FindFile(string url)
        {
            File file = FindFileAt(FullPath(url));
            if (file == null && url != null && !url.StartsWith("/") && !url.Contains("://")) file = FindFileAt(FullPath("/" + url));
            return file;
        }

        private Folder FindFolderAt(string path)
        {
            if (string.Equals(path, RootFolderData.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase)) return RootFolderData;
            return RootFolderData.Descendants().FirstOrDefault(f => string.Equals(f.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase));
        }

        private File FindFileAt(string path)
        {
            int cut = path.LastIndexOf('/');
            Folder parent = FindFolderAt(cut <= 0 ? "/" : path.Substring(0, cut));
            return parent == null ? null : parent.FileStore.FirstOrDefault(f => string.Equals(f.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The user with this login name (or the login's last part, email or display name).</summary>
        internal User FindUser(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string last = name.Split('|').Last().Trim();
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
                if (string.IsNullOrEmpty(loginName)) loginName = email;
                if (!loginName.Contains("|") && loginName.Contains("@")) loginName = "i:0#.f|membership|" + loginName;
                user = new User(this, NextPrincipalId(), loginName, email ?? string.Empty, title ?? email ?? loginName);
                UserStore.Add(user);
            }
            else
            {
                if (!string.IsNullOrEmpty(email)) user.Email = email;
                if (!string.IsNullOrEmpty(title)) user.Title = title;
            }
            return user;
        }

        private Group AddGroup(string title, RoleType role)
        {
            Group group = new Group(this, NextPrincipalId(), title);
            GroupStore.Add(group);
            RoleAssignment assignment = new RoleAssignment(this, group);
            assignment.BindingStore.Add(RoleDefinitionStore.First(r => r.RoleTypeKind == role));
            RoleAssignmentStore.Add(assignment);
            return group;
        }
    }
}
