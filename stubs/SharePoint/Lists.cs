// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): in-memory
// lists (with their fields, custom actions and event receiver registrations), list items with their field values,
// CAML queries and the field value types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// This stub defines only GenericList and DocumentLibrary, while the library's enum has many
    /// more templates; any other TemplateType number given to ListCollection.Add makes a plain list
    /// here.
    /// </summary>
    public enum ListTemplateType { GenericList = 100, DocumentLibrary = 101 }

    public enum FileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

    public enum DraftVisibilityType { Reader = 0, Author = 1, Approver = 2 }

    /// <summary>
    /// The library's ListCreationInformation also has Url and further settings; without them, this
    /// stub always names the new list's root folder after its Title.
    /// </summary>
    public class ListCreationInformation
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public int TemplateType { get; set; }
    }

    public class List : SecurableObject
    {
        internal readonly List<ListItem> ItemStore = new List<ListItem>();
        internal readonly List<Field> FieldStore = new List<Field>();
        internal readonly List<EventReceiverDefinition> EventReceiverStore = new List<EventReceiverDefinition>();
        internal readonly List<UserCustomAction> CustomActionStore = new List<UserCustomAction>();
        internal Folder RootFolderData;
        internal readonly bool IsLibrary;
        private int lastItemId;

        internal List(Web web, string title, int templateType)
        {
            OwnWeb = web;
            Id = Guid.NewGuid();
            Title = title;
            IsLibrary = templateType == (int)ListTemplateType.DocumentLibrary;
            // New libraries in SharePoint Online keep major versions.
            EnableVersioning = IsLibrary;
            Field.AddStandardFields(this);
        }

        internal override SecurableObject ParentSecurable { get { return OwnWeb; } }
        internal override IEnumerable<SecurableObject> ChildSecurables { get { return ItemStore.ToList(); } }

        public Guid Id { get; private set; }
        public string Title { get; private set; }
        public string Description { get; set; }
        public int ItemCount { get { lock (SharePointStandIn.Sync) { return ItemStore.Count; } } }
        public bool EnableVersioning { get; set; }
        public bool EnableMinorVersions { get; set; }
        /// <summary>
        /// The library requires files in a list with this flag to be checked out before they are
        /// edited, but Save, Publish and UnPublish here never read it.
        /// </summary>
        public bool ForceCheckout { get; set; }
        /// <summary>
        /// In SharePoint, drafts are hidden from users below the chosen level, but GetItems and the
        /// indexer here give drafts to every caller whatever this is set to.
        /// </summary>
        public DraftVisibilityType DraftVersionVisibility { get; set; }

        /// <summary>The list's URL name with spaces as "_x0020_" ("Shared Documents" gives "Shared_x0020_Documents"); a list that is not a library ends in "List".</summary>
        public string EntityTypeName
        {
            get
            {
                string name = (RootFolderData == null ? Title : RootFolderData.Name).Replace(" ", "_x0020_");
                return IsLibrary ? name : name + "List";
            }
        }

        public FieldCollection Fields { get { return With(new FieldCollection(this)); } }
        public EventReceiverDefinitionCollection EventReceivers { get { return With(new EventReceiverDefinitionCollection(this)); } }
        public UserCustomActionCollection UserCustomActions { get { return With(new UserCustomActionCollection(this)); } }

        public ListItemCollection GetItems(CamlQuery query)
        {
            return With(new ListItemCollection(() => CamlQuery.Run(this, query)));
        }

        public ListItem GetItemById(int id)
        {
            ListItem item;
            lock (SharePointStandIn.Sync) { item = ItemStore.FirstOrDefault(i => i.Id == id); }
            if (item != null) return With(item);
            return With(new ListItem(this) { Context = Context, MissingError = "Item does not exist. It may have been deleted by another user." });
        }

        public ListItem GetItemById(string id)
        {
            return GetItemById(int.Parse(id, CultureInfo.InvariantCulture));
        }

        public void Update() { FailIfMissing(); }

        public void DeleteObject()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                OwnWeb.ListStore.Remove(this);
                if (RootFolderData.ParentData != null) RootFolderData.ParentData.FolderStore.Remove(RootFolderData);
            }
            RemoveFromParentCollection();
        }

        internal int NextItemId() { return ++lastItemId; }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        private readonly Web web;

        internal ListCollection(Web web) : base(() => web.ListStore.ToList()) { this.web = web; }

        public List GetByTitle(string title)
        {
            return Find(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase), title,
                "List '" + title + "' does not exist at site with URL '" + web.Url + "'.");
        }

        public List GetById(Guid id)
        {
            return Find(l => l.Id == id, string.Empty, "List does not exist.\n\nThe page you selected contains a list that does not exist.  It may have been deleted by another user.");
        }

        private List Find(Func<List, bool> match, string title, string error)
        {
            List list;
            lock (SharePointStandIn.Sync) { list = web.ListStore.FirstOrDefault(match); }
            if (list != null) return With(list);
            return new List(web, title, (int)ListTemplateType.GenericList) { Context = Context, MissingError = error };
        }

        /// <summary>A library's root folder is /{Title} under the web, any other list's /Lists/{Title}.</summary>
        public List Add(ListCreationInformation parameters)
        {
            lock (SharePointStandIn.Sync)
            {
                if (web.ListStore.Any(l => string.Equals(l.Title, parameters.Title, StringComparison.OrdinalIgnoreCase)))
                {
                    Report("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.");
                    return GetByTitle(parameters.Title);
                }
                List list = new List(web, parameters.Title, parameters.TemplateType) { Description = parameters.Description };
                Folder parent = web.RootFolderData;
                if (!list.IsLibrary) parent = parent.FolderStore.FirstOrDefault(f => f.Name == "Lists") ?? parent.AddChild("Lists", null);
                list.RootFolderData = parent.AddChild(parameters.Title, list);
                web.ListStore.Add(list);
                Refresh();
                return With(list);
            }
        }
    }

    /// <summary>A menu entry or ribbon extension of a list, kept with the list from its first Update (nothing here shows it).</summary>
    public class UserCustomAction : ClientObject
    {
        private readonly List owner;

        internal UserCustomAction(List owner) { this.owner = owner; }

        public string Location { get; set; }
        public int Sequence { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public string CommandUIExtension { get; set; }

        public void Update()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync) { if (!owner.CustomActionStore.Contains(this)) owner.CustomActionStore.Add(this); }
        }
    }

    public class UserCustomActionCollection : ClientObjectCollection<UserCustomAction>
    {
        private readonly List owner;

        internal UserCustomActionCollection(List owner) : base(() => owner.CustomActionStore.ToList()) { this.owner = owner; }

        public UserCustomAction Add()
        {
            return With(new UserCustomAction(owner));
        }
    }

    /// <summary>
    /// A list item of a file or folder. Values set through the indexer are kept on the item and written at Update();
    /// its FileLeafRef/FileRef/FileDirRef, ID and file size come from its file or folder.
    /// </summary>
    public class ListItem : SecurableObject
    {
        private static readonly string[] BuiltInNames = { "ID", "FileLeafRef", "FileRef", "FileDirRef", "FSObjType", "File_x0020_Size", "_UIVersionString" };
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> pending = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal File FileData;
        internal Folder FolderData;

        internal ListItem(List list)
        {
            ParentListData = list;
            OwnWeb = list.OwnWeb;
        }

        internal List ParentListData { get; set; }

        /// <summary>An item inherits from the item of its folder, or else from its list.</summary>
        internal override SecurableObject ParentSecurable
        {
            get
            {
                Folder parent = FileData != null ? FileData.ParentData : FolderData != null ? FolderData.ParentData : null;
                if (parent != null && parent.ItemData != null) return parent.ItemData;
                return ParentListData;
            }
        }

        internal override IEnumerable<SecurableObject> ChildSecurables
        {
            get
            {
                if (FolderData == null) return Enumerable.Empty<SecurableObject>();
                return FolderData.Descendants().Select(f => f.ItemData).Concat(FolderData.DescendantFiles().Select(f => f.ItemData)).Where(i => i != null).ToList();
            }
        }

        public int Id { get; private set; }
        public List ParentList { get { return With(ParentListData); } }
        public FileSystemObjectType FileSystemObjectType { get { return FolderData != null ? FileSystemObjectType.Folder : FileSystemObjectType.File; } }
        public File File { get { return With(FileData ?? new File(null, string.Empty) { MissingError = "File Not Found." }); } }
        public Folder Folder { get { return With(FolderData ?? new Folder(OwnWeb, null, string.Empty) { MissingError = "File Not Found." }); } }
        public ContentType ContentType { get { return With(new ContentType(FolderData != null ? "Folder" : ParentListData.IsLibrary ? "Document" : "Item")); } }

        public object this[string fieldName]
        {
            // The library's indexer throws for a field that was not loaded before ExecuteQuery,
            // but here any name gives a value at once: a pending value first, then a built-in one,
            // else null.
            get
            {
                lock (SharePointStandIn.Sync)
                {
                    object value;
                    if (pending.TryGetValue(fieldName, out value)) return value;
                    if (TryBuiltIn(fieldName, out value)) return value;
                    return values.TryGetValue(fieldName, out value) ? value : null;
                }
            }
            // Any field name is kept, even one the list does not have, where SharePoint reports
            // the column as missing when the update runs.
            set { lock (SharePointStandIn.Sync) { pending[fieldName] = value; } }
        }

        /// <summary>Every value the item has, as the server would give them.</summary>
        internal Dictionary<string, object> AllValues()
        {
            lock (SharePointStandIn.Sync)
            {
                Dictionary<string, object> all = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
                foreach (string name in BuiltInNames)
                {
                    object builtIn;
                    if (TryBuiltIn(name, out builtIn)) all[name] = builtIn;
                }
                return all;
            }
        }

        private bool TryBuiltIn(string name, out object value)
        {
            value = null;
            string url = FileData != null ? FileData.ServerRelativeUrl : FolderData != null ? FolderData.ServerRelativeUrl : null;
            switch (name.ToLowerInvariant())
            {
                case "id": value = Id; return true;
                case "fsobjtype": value = FolderData != null ? "1" : "0"; return true;
                case "fileleafref": value = url == null ? null : url.Split('/').Last(); return url != null;
                case "fileref": value = url; return url != null;
                case "filedirref": value = url == null ? null : url.Substring(0, Math.Max(0, url.LastIndexOf('/'))); return url != null;
                case "file_x0020_size": value = FileData == null ? null : FileData.Length.ToString(CultureInfo.InvariantCulture); return FileData != null;
                case "_uiversionstring": value = FileData == null ? null : FileData.UIVersionLabel; return FileData != null;
                default: return false;
            }
        }

        internal void SetStored(string name, object value) { values[name] = value; }

        /// <summary>Writes the values set since the last Update; a new FileLeafRef renames the file or folder.</summary>
        public void Update()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                object newName;
                if (pending.TryGetValue("FileLeafRef", out newName) && newName != null)
                {
                    if (FileData != null) FileData.Name = Convert.ToString(newName);
                    else if (FolderData != null) FolderData.Name = Convert.ToString(newName);
                    pending.Remove("FileLeafRef");
                }
                foreach (KeyValuePair<string, object> p in pending) values[p.Key] = ResolveUsers(p.Value);
                if (!pending.ContainsKey("Modified")) values["Modified"] = DateTime.UtcNow;
                if (!pending.ContainsKey("Editor") && OwnWeb.CurrentUserData != null) values["Editor"] = FieldUserValue.Of(OwnWeb.CurrentUserData);
                pending.Clear();
            }
        }

        /// <summary>Fills in the id, name and email of user values given by login name or email (FieldUserValue.FromUser).</summary>
        private object ResolveUsers(object value)
        {
            FieldUserValue userValue = value as FieldUserValue;
            if (userValue == null) return value;
            User user = userValue.LookupId != 0 ? OwnWeb.UserStore.FirstOrDefault(u => u.Id == userValue.LookupId) : OwnWeb.FindUser(userValue.LookupValue);
            if (user == null) user = OwnWeb.FindUser(userValue.Email);
            if (user != null)
            {
                userValue.LookupId = user.Id;
                userValue.LookupValue = user.Title;
                userValue.Email = user.Email;
            }
            return value;
        }

        /// <summary>Gives a new item (of a new file or folder) its id and the standard values, and adds it to its list.</summary>
        internal void Register()
        {
            Id = ParentListData.NextItemId();
            DateTime now = DateTime.UtcNow;
            values["Created"] = now;
            values["Modified"] = now;
            if (OwnWeb.CurrentUserData != null)
            {
                values["Author"] = FieldUserValue.Of(OwnWeb.CurrentUserData);
                values["Editor"] = FieldUserValue.Of(OwnWeb.CurrentUserData);
            }
            ParentListData.ItemStore.Add(this);
        }

        public void DeleteObject()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (FileData != null) FileData.RemoveFromFolder();
                else if (FolderData != null) FolderData.RemoveFromParent();
                else ParentListData.ItemStore.Remove(this);
            }
            RemoveFromParentCollection();
        }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(Func<IEnumerable<ListItem>> source) : base(source) { }
    }

    /// <summary>
    /// A CAML query. Run() reads the View's Scope (none: the items in the list's root folder; Recursive: all files;
    /// RecursiveAll: all items), the Eq/Neq conditions of its Where (joined by And/Or) and its RowLimit.
    /// </summary>
    public class CamlQuery : ClientValueObject
    {
        /// <summary>
        /// The library's CamlQuery also has FolderServerRelativeUrl and ListItemCollectionPosition,
        /// so this stub cannot narrow a query to a subfolder or page through results.
        /// </summary>
        public string ViewXml { get; set; }

        internal static List<ListItem> Run(List list, CamlQuery query)
        {
            XElement view = string.IsNullOrWhiteSpace(query == null ? null : query.ViewXml) ? new XElement("View") : XElement.Parse(query.ViewXml);
            string scope = (string)view.Attribute("Scope") ?? string.Empty;
            string rootUrl = list.RootFolderData.ServerRelativeUrl;
            IEnumerable<ListItem> items = list.ItemStore.ToList().Where(i =>
            {
                if (scope.Equals("RecursiveAll", StringComparison.OrdinalIgnoreCase)) return true;
                if (scope.Equals("Recursive", StringComparison.OrdinalIgnoreCase)) return i.FolderData == null;
                return string.Equals(Convert.ToString(i["FileDirRef"]), rootUrl, StringComparison.OrdinalIgnoreCase);
            });
            // Only the Where part and RowLimit are read: OrderBy and ViewFields are ignored, so
            // items come back in the order they were added to the list.
            XElement where = view.Descendants("Where").FirstOrDefault();
            if (where != null && where.Elements().Any()) items = items.Where(i => Matches(i, where.Elements().First()));
            int limit;
            XElement rowLimit = view.Element("RowLimit");
            if (rowLimit != null && int.TryParse(rowLimit.Value, out limit) && limit > 0) items = items.Take(limit);
            return items.ToList();
        }

        private static bool Matches(ListItem item, XElement condition)
        {
            string op = condition.Name.LocalName;
            if (op == "And") return condition.Elements().All(c => Matches(item, c));
            if (op == "Or") return condition.Elements().Any(c => Matches(item, c));
            XElement fieldRef = condition.Element("FieldRef");
            XElement value = condition.Element("Value");
            // CAML also defines Lt, Gt, Leq, Geq, Contains, BeginsWith, IsNull, IsNotNull, In and
            // others, which SharePoint evaluates, but this stub throws NotSupportedException for
            // them when the query runs.
            if (fieldRef == null || value == null || (op != "Eq" && op != "Neq")) throw new NotSupportedException("CAML <" + op + "> is not read by this stand-in.");
            object actual = item[(string)fieldRef.Attribute("Name")];
            FieldLookupValue lookup = actual as FieldLookupValue;
            // Values are compared as text with case ignored, whatever Type the Value element
            // gives, and a lookup is matched by its LookupValue even when the FieldRef has
            // LookupId="TRUE", which makes SharePoint compare by id instead.
            string text = lookup != null ? lookup.LookupValue : Convert.ToString(actual, CultureInfo.InvariantCulture);
            bool equal = string.Equals(text ?? string.Empty, value.Value, StringComparison.OrdinalIgnoreCase);
            return op == "Eq" ? equal : !equal;
        }
    }

    public class FieldLookupValue : ClientValueObject
    {
        public int LookupId { get; set; }
        public string LookupValue { get; internal set; }
    }

    public class FieldUserValue : FieldLookupValue
    {
        public string Email { get; internal set; }

        /// <summary>A user value by login name or email; its id and name are filled in from the site's users at Update.</summary>
        public static FieldUserValue FromUser(string userName)
        {
            return new FieldUserValue { LookupValue = userName, Email = userName != null && userName.Contains("@") ? userName.Split('|').Last() : null };
        }

        internal static FieldUserValue Of(User user)
        {
            return new FieldUserValue { LookupId = user.Id, LookupValue = user.Title, Email = user.Email };
        }
    }

    public class FieldUrlValue : ClientValueObject
    {
        public string Url { get; set; }
        public string Description { get; set; }
    }
}
