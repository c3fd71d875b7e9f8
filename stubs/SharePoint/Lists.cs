// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): in-memory
// lists and list items with their field values, CAML queries (Scope, Eq/Neq/Contains/BeginsWith/IsNull/And/Or, OrderBy,
// RowLimit) and the field value types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum ListTemplateType { InvalidType = -1, NoListTemplate = 0, GenericList = 100, DocumentLibrary = 101, Survey = 102, Links = 103, Announcements = 104, Contacts = 105, Events = 106, Tasks = 107, PictureLibrary = 109 }

    public enum BaseType { None = -1, GenericList = 0, DocumentLibrary = 1, Unused = 2, DiscussionBoard = 3, Survey = 4, Issue = 5 }

    public enum FileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

    public enum DraftVisibilityType { Reader = 0, Author = 1, Approver = 2 }

    public enum QuickLaunchOptions { Off = 0, On = 1, DefaultValue = 2 }

    public class ListCreationInformation
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public int TemplateType { get; set; }
        public QuickLaunchOptions QuickLaunchOption { get; set; }
    }

    public class List : SecurableObject
    {
        internal readonly List<ListItem> ItemStore = new List<ListItem>();
        internal readonly List<Field> FieldStore = new List<Field>();
        internal readonly List<ContentType> ContentTypeStore = new List<ContentType>();
        internal readonly List<EventReceiverDefinition> EventReceiverStore = new List<EventReceiverDefinition>();
        internal readonly List<UserCustomAction> CustomActionStore = new List<UserCustomAction>();
        internal Folder RootFolderData;
        private int lastItemId;

        internal List(Web web, string title, int templateType)
        {
            OwnWeb = web;
            Id = Guid.NewGuid();
            Title = title;
            BaseTemplate = templateType;
            Created = DateTime.UtcNow;
            LastItemModifiedDate = Created;
            EnableVersioning = IsLibrary;
            MajorVersionLimit = 500;
            Field.AddStandardFields(this);
            ContentTypeStore.Add(new ContentType(IsLibrary ? "0x0101" : "0x01", IsLibrary ? "Document" : "Item"));
            ContentTypeStore.Add(new ContentType("0x0120", "Folder"));
        }

        internal bool IsLibrary { get { return BaseTemplate == (int)ListTemplateType.DocumentLibrary || BaseTemplate == (int)ListTemplateType.PictureLibrary; } }
        internal override SecurableObject ParentSecurable { get { return OwnWeb; } }
        internal override IEnumerable<SecurableObject> ChildSecurables { get { return ItemStore.ToList(); } }

        public Guid Id { get; private set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int BaseTemplate { get; private set; }
        public BaseType BaseType { get { return IsLibrary ? BaseType.DocumentLibrary : BaseType.GenericList; } }
        public int ItemCount { get { lock (SharePointStandIn.Sync) { return ItemStore.Count; } } }
        public DateTime Created { get; private set; }
        public DateTime LastItemModifiedDate { get; internal set; }
        public bool Hidden { get; set; }
        public bool OnQuickLaunch { get; set; }
        public bool EnableVersioning { get; set; }
        public bool EnableMinorVersions { get; set; }
        public int MajorVersionLimit { get; set; }
        public bool EnableModeration { get; set; }
        public bool ForceCheckout { get; set; }
        public bool ContentTypesEnabled { get; set; }
        public bool EnableFolderCreation { get; set; }
        public DraftVisibilityType DraftVersionVisibility { get; set; }

        /// <summary>The list's name in its URL, without spaces, as SharePoint makes it ("Shared Documents" gives "Shared_x0020_Documents").</summary>
        public string EntityTypeName
        {
            get
            {
                string name = RootFolderData == null ? Title : RootFolderData.Name;
                name = name.Replace(" ", "_x0020_");
                return IsLibrary ? name : name + "List";
            }
        }

        public Web ParentWeb { get { return With(OwnWeb); } }
        public Folder RootFolder { get { FailIfMissing(); return With(RootFolderData ?? new Folder(OwnWeb, this, string.Empty) { MissingError = MissingError }); } }
        public FieldCollection Fields { get { FailIfMissing(); return With(new FieldCollection(OwnWeb, this)); } }
        public ContentTypeCollection ContentTypes { get { FailIfMissing(); return With(new ContentTypeCollection(OwnWeb, this)); } }
        public EventReceiverDefinitionCollection EventReceivers { get { FailIfMissing(); return With(new EventReceiverDefinitionCollection(this)); } }

        public UserCustomActionCollection UserCustomActions { get { FailIfMissing(); return With(new UserCustomActionCollection(this)); } }

        public ListItemCollection GetItems(CamlQuery query)
        {
            FailIfMissing();
            return With(new ListItemCollection(() => CamlQuery.Run(this, query)));
        }

        public ListItem GetItemById(int id)
        {
            ListItem item;
            lock (SharePointStandIn.Sync) { item = ItemStore.FirstOrDefault(i => i.Id == id); }
            if (item != null) return With(item);
            return new ListItem(this) { Context = Context, MissingError = MissingError ?? "Item does not exist. It may have been deleted by another user." };
        }

        public ListItem GetItemById(string id)
        {
            return GetItemById(int.Parse(id, CultureInfo.InvariantCulture));
        }

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            FailIfMissing();
            return new ListItem(this) { Context = Context, CreationInformation = parameters ?? new ListItemCreationInformation() };
        }

        public void Update() { FailIfMissing(); }

        public void DeleteObject()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                OwnWeb.ListStore.Remove(this);
                if (RootFolderData != null && RootFolderData.ParentData != null) RootFolderData.ParentData.FolderStore.Remove(RootFolderData);
            }
            RemoveFromParentCollection();
        }

        public ClientResult<Guid> Recycle()
        {
            DeleteObject();
            return new ClientResult<Guid>(Guid.NewGuid());
        }

        internal int NextItemId() { return ++lastItemId; }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        private readonly Web web;

        internal ListCollection(Web web) : base(() => web.ListStore.ToList()) { this.web = web; }

        public List GetByTitle(string title)
        {
            List list;
            lock (SharePointStandIn.Sync) { list = web.ListStore.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)); }
            if (list != null) return With(list);
            return new List(web, title, (int)ListTemplateType.GenericList) { Context = Context, MissingError = "List '" + title + "' does not exist at site with URL '" + web.Url + "'." };
        }

        public List GetById(Guid id)
        {
            List list;
            lock (SharePointStandIn.Sync) { list = web.ListStore.FirstOrDefault(l => l.Id == id); }
            if (list != null) return With(list);
            return new List(web, string.Empty, (int)ListTemplateType.GenericList) { Context = Context, MissingError = "List does not exist." };
        }

        public List GetById(string id)
        {
            return GetById(new Guid(id));
        }

        /// <summary>A library at /{Url or Title} of the web, any other list at /Lists/{Url or Title}.</summary>
        public List Add(ListCreationInformation parameters)
        {
            lock (SharePointStandIn.Sync)
            {
                if (web.ListStore.Any(l => string.Equals(l.Title, parameters.Title, StringComparison.OrdinalIgnoreCase)))
                {
                    Context.Fail("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.");
                    return GetByTitle(parameters.Title);
                }
                List list = new List(web, parameters.Title, parameters.TemplateType == 0 ? (int)ListTemplateType.GenericList : parameters.TemplateType)
                {
                    Description = parameters.Description,
                    OnQuickLaunch = parameters.QuickLaunchOption == QuickLaunchOptions.On
                };
                string name = string.IsNullOrEmpty(parameters.Url) ? parameters.Title : parameters.Url.Trim('/');
                Folder parent = web.RootFolder;
                if (!list.IsLibrary) parent = parent.FolderStore.FirstOrDefault(f => f.Name == "Lists") ?? parent.AddChild("Lists", null);
                list.RootFolderData = parent.AddChild(name, list);
                web.ListStore.Add(list);
                ((IRefreshable)this).Refresh();
                return With(list);
            }
        }
    }

    /// <summary>A menu entry or ribbon extension of a list, kept with the list (nothing here shows it).</summary>
    public class UserCustomAction : ClientObject
    {
        private readonly List owner;

        internal UserCustomAction(List owner)
        {
            this.owner = owner;
            Id = Guid.NewGuid();
        }

        public Guid Id { get; private set; }
        public string Location { get; set; }
        public int Sequence { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public string ImageUrl { get; set; }
        public string CommandUIExtension { get; set; }

        /// <summary>A new action is kept with its list from its first Update.</summary>
        public void Update()
        {
            lock (SharePointStandIn.Sync) { if (!owner.CustomActionStore.Contains(this)) owner.CustomActionStore.Add(this); }
        }

        public void DeleteObject()
        {
            lock (SharePointStandIn.Sync) { owner.CustomActionStore.Remove(this); }
            RemoveFromParentCollection();
        }
    }

    public class UserCustomActionCollection : ClientObjectCollection<UserCustomAction>
    {
        private readonly List owner;

        internal UserCustomActionCollection(List owner) : base(() => owner.CustomActionStore.ToList()) { this.owner = owner; }

        public UserCustomAction Add()
        {
            return new UserCustomAction(owner) { Context = Context };
        }
    }

    public class ListItemCreationInformation
    {
        public string FolderUrl { get; set; }
        public string LeafName { get; set; }
        public FileSystemObjectType UnderlyingObjectType { get; set; }
    }

    /// <summary>
    /// A list item: values set through the indexer are kept on the item and written to the list at Update().
    /// A library item also belongs to a file or a folder, whose name and URL its FileLeafRef/FileRef fields give.
    /// </summary>
    public class ListItem : SecurableObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> pending = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal ListItemCreationInformation CreationInformation;
        internal File FileData;
        internal Folder FolderData;

        internal ListItem(List list)
        {
            ParentListData = list;
            OwnWeb = list.OwnWeb;
        }

        internal List ParentListData { get; private set; }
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
            get { return FolderData == null ? Enumerable.Empty<SecurableObject>() : FolderData.Descendants().Select(f => (SecurableObject)f.ItemData).Concat(FolderData.DescendantFiles().Select(f => (SecurableObject)f.ItemData)).Where(i => i != null); }
        }

        public int Id { get; private set; }
        public List ParentList { get { return With(ParentListData); } }
        public FileSystemObjectType FileSystemObjectType { get { return FolderData != null ? FileSystemObjectType.Folder : FileSystemObjectType.File; } }
        public string DisplayName { get { return Convert.ToString(this["Title"] ?? this["FileLeafRef"]); } }

        public File File
        {
            get { return With(FileData ?? new File(null, string.Empty, string.Empty) { MissingError = "File Not Found." }); }
        }

        public Folder Folder
        {
            get { return With(FolderData ?? new Folder(OwnWeb, ParentListData, string.Empty) { MissingError = "File Not Found." }); }
        }

        public ContentType ContentType
        {
            get
            {
                string id = Convert.ToString(this["ContentTypeId"]);
                ContentType type = ParentListData.ContentTypeStore.FirstOrDefault(c => c.StringId == id) ?? ParentListData.ContentTypeStore.FirstOrDefault();
                return With(type ?? new ContentType(id, FolderData != null ? "Folder" : ParentListData.IsLibrary ? "Document" : "Item"));
            }
        }

        public object this[string fieldName]
        {
            get
            {
                lock (SharePointStandIn.Sync)
                {
                    object value;
                    if (pending.TryGetValue(fieldName, out value)) return value;
                    object builtIn;
                    if (TryBuiltIn(fieldName, out builtIn)) return builtIn;
                    return values.TryGetValue(fieldName, out value) ? value : null;
                }
            }
            set { lock (SharePointStandIn.Sync) { pending[fieldName] = value; } }
        }

        public Dictionary<string, object> FieldValues
        {
            get
            {
                lock (SharePointStandIn.Sync)
                {
                    Dictionary<string, object> all = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
                    foreach (string name in new[] { "ID", "FileLeafRef", "FileRef", "FileDirRef", "FSObjType", "File_x0020_Size", "_UIVersionString" })
                    {
                        object builtIn;
                        if (TryBuiltIn(name, out builtIn)) all[name] = builtIn;
                    }
                    foreach (KeyValuePair<string, object> p in pending) all[p.Key] = p.Value;
                    return all;
                }
            }
        }

        public FieldStringValues FieldValuesAsText
        {
            get { return new FieldStringValues(FieldValues.ToDictionary(p => p.Key, p => FieldStringValues.AsText(p.Value), StringComparer.OrdinalIgnoreCase)); }
        }

        /// <summary>Values SharePoint keeps itself: the item's id and its file's or folder's name, URL, size and version.</summary>
        private bool TryBuiltIn(string name, out object value)
        {
            value = null;
            string url = FileData != null ? FileData.ServerRelativeUrl : FolderData != null ? FolderData.ServerRelativeUrl : null;
            switch (name.ToLowerInvariant())
            {
                case "id": value = Id; return true;
                case "fsobjtype": value = FolderData != null ? "1" : "0"; return true;
                case "fileleafref": if (url == null) return false; value = url.Split('/').Last(); return true;
                case "fileref": if (url == null) return false; value = url; return true;
                case "filedirref": if (url == null) return false; value = url.Substring(0, Math.Max(0, url.LastIndexOf('/'))); return true;
                case "file_x0020_size": if (FileData == null) return false; value = FileData.Length.ToString(CultureInfo.InvariantCulture); return true;
                case "_uiversionstring": if (FileData == null) return false; value = FileData.UIVersionLabel; return true;
                default: return false;
            }
        }

        internal void SetStored(string name, object value) { values[name] = value; }

        /// <summary>Writes the values set since the last Update to the list; a new item gets its id and, for a folder item, its folder.</summary>
        public void Update()
        {
            if (FailIfMissing() || ParentListData.FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (Id == 0) Create();
                object newName;
                if (pending.TryGetValue("FileLeafRef", out newName) && newName != null)
                {
                    if (FileData != null) FileData.Rename(Convert.ToString(newName));
                    else if (FolderData != null) FolderData.Rename(Convert.ToString(newName));
                    pending.Remove("FileLeafRef");
                }
                foreach (KeyValuePair<string, object> p in pending) values[p.Key] = ResolveUsers(p.Value);
                if (!pending.ContainsKey("Modified")) values["Modified"] = DateTime.UtcNow;
                User user = OwnWeb.CurrentUserData;
                if (!pending.ContainsKey("Editor") && user != null) values["Editor"] = FieldUserValue.Of(user);
                pending.Clear();
                ParentListData.LastItemModifiedDate = DateTime.UtcNow;
            }
        }

        /// <summary>Fills in the id, name and email of user values given by login name or email (FieldUserValue.FromUser).</summary>
        private object ResolveUsers(object value)
        {
            FieldUserValue single = value as FieldUserValue;
            FieldUserValue[] many = value as FieldUserValue[];
            foreach (FieldUserValue userValue in single != null ? new[] { single } : many ?? new FieldUserValue[0])
            {
                User user = userValue.LookupId != 0 ? OwnWeb.UserStore.FirstOrDefault(u => u.Id == userValue.LookupId) : OwnWeb.FindUser(userValue.LookupValue);
                if (user == null) continue;
                userValue.LookupId = user.Id;
                userValue.LookupValue = user.Title;
                userValue.Email = user.Email;
            }
            return value;
        }

        public void SystemUpdate()
        {
            Update();
        }

        public void UpdateOverwriteVersion()
        {
            Update();
        }

        private void Create()
        {
            ListItemCreationInformation info = CreationInformation ?? new ListItemCreationInformation();
            if (info.UnderlyingObjectType == FileSystemObjectType.Folder)
            {
                Folder parent = string.IsNullOrEmpty(info.FolderUrl) ? ParentListData.RootFolderData : OwnWeb.FindFolder(info.FolderUrl) ?? ParentListData.RootFolderData;
                string name = info.LeafName ?? Convert.ToString(pending.ContainsKey("Title") ? pending["Title"] : "Folder");
                Folder existing = parent.FolderStore.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    Context.Fail("A file or folder with the name " + existing.ServerRelativeUrl + " already exists.");
                    return;
                }
                parent.AddChild(name, ParentListData, this);
            }
            else
            {
                Register();
            }
        }

        /// <summary>Gives the item its id and the standard values, and adds it to its list.</summary>
        internal void Register()
        {
            Id = ParentListData.NextItemId();
            DateTime now = DateTime.UtcNow;
            values["Created"] = now;
            values["Modified"] = now;
            User user = OwnWeb.CurrentUserData;
            if (user != null)
            {
                values["Author"] = FieldUserValue.Of(user);
                values["Editor"] = FieldUserValue.Of(user);
            }
            values["ContentTypeId"] = FolderData != null ? "0x0120" : ParentListData.IsLibrary ? "0x0101" : "0x01";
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

        public ClientResult<Guid> Recycle()
        {
            DeleteObject();
            return new ClientResult<Guid>(Guid.NewGuid());
        }
    }

    public class FieldStringValues : ClientObject
    {
        private readonly Dictionary<string, string> values;
        internal FieldStringValues(Dictionary<string, string> values) { this.values = values; }

        public string this[string fieldName] { get { string v; return values.TryGetValue(fieldName, out v) ? v : null; } }
        public Dictionary<string, object> FieldValues { get { return values.ToDictionary(p => p.Key, p => (object)p.Value); } }

        internal static string AsText(object value)
        {
            if (value == null) return string.Empty;
            FieldLookupValue lookup = value as FieldLookupValue;
            if (lookup != null) return lookup.LookupValue;
            FieldUrlValue url = value as FieldUrlValue;
            if (url != null) return url.Url + ", " + url.Description;
            IEnumerable<FieldLookupValue> lookups = value as IEnumerable<FieldLookupValue>;
            if (lookups != null) return string.Join("; ", lookups.Select(l => l.LookupValue));
            string[] strings = value as string[];
            if (strings != null) return string.Join("; ", strings);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ListItemCollectionPosition : ClientValueObject
    {
        public string PagingInfo { get; set; }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(Func<IEnumerable<ListItem>> source) : base(source) { }
        public ListItemCollectionPosition ListItemCollectionPosition { get { return null; } }
    }

    /// <summary>
    /// A CAML query. Run() reads the View's Scope (none: the folder's own items; Recursive: the files beneath;
    /// RecursiveAll: everything beneath), its Where (Eq, Neq, Contains, BeginsWith, Gt/Geq/Lt/Leq, IsNull, IsNotNull,
    /// And, Or), OrderBy and RowLimit.
    /// </summary>
    public class CamlQuery : ClientValueObject
    {
        public string ViewXml { get; set; }
        public string FolderServerRelativeUrl { get; set; }
        public bool DatesInUtc { get; set; }
        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }

        public static CamlQuery CreateAllItemsQuery()
        {
            return new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><Query></Query></View>" };
        }

        public static CamlQuery CreateAllItemsQuery(int rowLimit, params string[] viewFields)
        {
            return new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><Query></Query><RowLimit>" + rowLimit + "</RowLimit></View>" };
        }

        public static CamlQuery CreateAllFoldersQuery()
        {
            return new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><Query><Where><Eq><FieldRef Name=\"FSObjType\" /><Value Type=\"Integer\">1</Value></Eq></Where></Query></View>" };
        }

        internal static List<ListItem> Run(List list, CamlQuery query)
        {
            if (list.MissingError != null) return new List<ListItem>();
            XElement view = null;
            if (query != null && !string.IsNullOrWhiteSpace(query.ViewXml)) view = XElement.Parse(query.ViewXml);
            string scope = view == null ? null : (string)view.Attribute("Scope");
            Folder folder = list.RootFolderData;
            if (query != null && !string.IsNullOrEmpty(query.FolderServerRelativeUrl)) folder = list.OwnWeb.FindFolder(query.FolderServerRelativeUrl);
            string folderUrl = folder == null ? string.Empty : folder.ServerRelativeUrl;

            IEnumerable<ListItem> items = list.ItemStore.ToList().Where(i =>
            {
                string dir = Convert.ToString(i["FileDirRef"]);
                if (i.FileData == null && i.FolderData == null) dir = list.RootFolderData == null ? string.Empty : list.RootFolderData.ServerRelativeUrl;
                bool direct = string.Equals(dir, folderUrl, StringComparison.OrdinalIgnoreCase);
                bool beneath = direct || dir.StartsWith(folderUrl + "/", StringComparison.OrdinalIgnoreCase);
                if (string.Equals(scope, "RecursiveAll", StringComparison.OrdinalIgnoreCase)) return beneath;
                if (string.Equals(scope, "Recursive", StringComparison.OrdinalIgnoreCase)) return beneath && i.FolderData == null;
                if (string.Equals(scope, "FilesOnly", StringComparison.OrdinalIgnoreCase)) return direct && i.FolderData == null;
                return direct;
            });
            if (view == null) return items.ToList();

            XElement where = view.Descendants("Where").FirstOrDefault();
            if (where != null && where.Elements().Any())
            {
                XElement condition = where.Elements().First();
                items = items.Where(i => Matches(i, condition));
            }
            XElement orderBy = view.Descendants("OrderBy").FirstOrDefault();
            if (orderBy != null)
            {
                foreach (XElement fieldRef in orderBy.Elements("FieldRef").Reverse())
                {
                    string name = (string)fieldRef.Attribute("Name");
                    bool descending = string.Equals((string)fieldRef.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                    List<ListItem> sorted = items.ToList();
                    sorted.Sort((a, b) => (descending ? -1 : 1) * Compare(a[name], Convert.ToString(ValueText(b[name], false))));
                    items = sorted;
                }
            }
            List<ListItem> result = items.ToList();
            XElement rowLimit = view.Element("RowLimit");
            int limit;
            if (rowLimit != null && int.TryParse(rowLimit.Value, out limit) && limit > 0) result = result.Take(limit).ToList();
            return result;
        }

        private static bool Matches(ListItem item, XElement condition)
        {
            string op = condition.Name.LocalName;
            if (op == "And") return condition.Elements().All(c => Matches(item, c));
            if (op == "Or") return condition.Elements().Any(c => Matches(item, c));
            XElement fieldRef = condition.Element("FieldRef");
            if (fieldRef == null) return true;
            bool byId = string.Equals((string)fieldRef.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
            object actual = item[(string)fieldRef.Attribute("Name")];
            string text = ValueText(actual, byId);
            if (op == "IsNull") return string.IsNullOrEmpty(text);
            if (op == "IsNotNull") return !string.IsNullOrEmpty(text);
            XElement valueElement = condition.Element("Value");
            string expected = valueElement == null ? string.Empty : valueElement.Value;
            switch (op)
            {
                case "Eq": return Compare(actual, expected, byId) == 0;
                case "Neq": return Compare(actual, expected, byId) != 0;
                case "Gt": return Compare(actual, expected, byId) > 0;
                case "Geq": return Compare(actual, expected, byId) >= 0;
                case "Lt": return Compare(actual, expected, byId) < 0;
                case "Leq": return Compare(actual, expected, byId) <= 0;
                case "Contains": return text.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith": return text.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                default: return true;
            }
        }

        private static string ValueText(object value, bool byId)
        {
            FieldLookupValue lookup = value as FieldLookupValue;
            if (lookup != null) return byId ? lookup.LookupId.ToString(CultureInfo.InvariantCulture) : lookup.LookupValue;
            if (value is DateTime) return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "1" : "0";
            return FieldStringValues.AsText(value);
        }

        private static int Compare(object actual, string expected, bool byId = false)
        {
            string text = ValueText(actual, byId) ?? string.Empty;
            double a, b;
            if (!(actual is string) && double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out a) && double.TryParse(expected, NumberStyles.Any, CultureInfo.InvariantCulture, out b))
                return a.CompareTo(b);
            DateTime db;
            if (actual is DateTime && DateTime.TryParse(expected, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out db))
                return ((DateTime)actual).CompareTo(db);
            if (expected == "1" && string.Equals(text, "True", StringComparison.OrdinalIgnoreCase)) return 0;
            return string.Compare(text, expected, StringComparison.OrdinalIgnoreCase);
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
