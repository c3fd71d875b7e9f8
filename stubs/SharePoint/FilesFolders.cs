// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): in-memory
// folders and files. A file keeps its bytes and its earlier versions; in a list, a file or folder has its list item.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Microsoft.SharePoint.Client
{
    public enum FileLevel { Published = 1, Draft = 2, Checkout = 255 }

    public enum CheckOutType { Online = 0, Offline = 1, None = 2 }

    public enum CheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }

    [Flags]
    public enum MoveOperations { None = 0, Overwrite = 1, AllowBrokenThickets = 8, BypassApprovePermission = 64 }

    public class Folder : ClientObject
    {
        internal readonly List<Folder> FolderStore = new List<Folder>();
        internal readonly List<File> FileStore = new List<File>();
        internal Web OwnWeb;
        internal List ListData;
        internal Folder ParentData;
        internal ListItem ItemData;
        private readonly string fixedUrl;

        /// <summary>A root folder (of the web, or a stand-in for a missing one) with a fixed URL.</summary>
        internal Folder(Web web, List list, string url)
        {
            OwnWeb = web;
            ListData = list;
            fixedUrl = url;
            Name = url.Split('/').Last();
            TimeCreated = DateTime.UtcNow;
            TimeLastModified = TimeCreated;
            UniqueId = Guid.NewGuid();
            Properties = new PropertyValues();
        }

        public string Name { get; private set; }

        public string ServerRelativeUrl
        {
            get
            {
                if (ParentData == null) return fixedUrl.Length == 0 ? "/" : fixedUrl;
                return ParentData.ServerRelativeUrl.TrimEnd('/') + "/" + Name;
            }
        }

        public bool Exists { get { return MissingError == null; } }
        public Guid UniqueId { get; private set; }
        public DateTime TimeCreated { get; private set; }
        public DateTime TimeLastModified { get; internal set; }
        public PropertyValues Properties { get; private set; }
        public string WelcomePage { get; set; }
        public int ItemCount { get { lock (SharePointStandIn.Sync) { return FolderStore.Count + FileStore.Count; } } }
        public FolderCollection Folders { get { return With(new FolderCollection(this)); } }
        public FileCollection Files { get { return With(new FileCollection(this)); } }
        public Folder ParentFolder { get { return With(ParentData ?? new Folder(OwnWeb, null, string.Empty) { MissingError = "File Not Found." }); } }

        public ListItem ListItemAllFields
        {
            get
            {
                if (ItemData != null) return With(ItemData);
                // A web's or list's root folder has no item of its own.
                return new ListItem(ListData ?? new List(OwnWeb, string.Empty, 0)) { Context = Context, MissingError = MissingError ?? "The object specified does not belong to a list." };
            }
        }

        public void Update() { FailIfMissing(); }

        public void DeleteObject()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync) { RemoveFromParent(); }
            RemoveFromParentCollection();
        }

        public ClientResult<Guid> Recycle()
        {
            DeleteObject();
            return new ClientResult<Guid>(Guid.NewGuid());
        }

        public void MoveTo(string newUrl)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                string path = OwnWeb.FullPath(newUrl);
                int cut = path.LastIndexOf('/');
                Folder target = OwnWeb.FindFolder(cut <= 0 ? "/" : path.Substring(0, cut));
                if (target == null) { Context.Fail("File Not Found."); return; }
                ParentData.FolderStore.Remove(this);
                Name = path.Substring(cut + 1);
                ParentData = target;
                target.FolderStore.Add(this);
            }
        }

        internal IEnumerable<Folder> Descendants()
        {
            foreach (Folder child in FolderStore.ToList())
            {
                yield return child;
                foreach (Folder below in child.Descendants()) yield return below;
            }
        }

        internal IEnumerable<File> DescendantFiles()
        {
            return FileStore.ToList().Concat(Descendants().SelectMany(f => f.FileStore.ToList()));
        }

        /// <summary>A new folder beneath this one: a list's root folder when rootOf is given, else (inside a list) a folder with its item.</summary>
        internal Folder AddChild(string name, List rootOf, ListItem item = null)
        {
            Folder child = new Folder(OwnWeb, rootOf ?? ListData, name) { ParentData = this };
            FolderStore.Add(child);
            TimeLastModified = DateTime.UtcNow;
            if (rootOf == null && ListData != null)
            {
                item = item ?? new ListItem(ListData);
                item.FolderData = child;
                child.ItemData = item;
                item.Register();
                item.SetStored("Title", name);
            }
            return child;
        }

        /// <summary>The folder at the path, with every missing folder on the way made.</summary>
        internal Folder Ensure(string path)
        {
            Folder folder = this;
            string rest = path.Substring(Math.Min(path.Length, ServerRelativeUrl.TrimEnd('/').Length)).Trim('/');
            foreach (string name in rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = folder.FolderStore.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) ?? folder.AddChild(name, null);
            }
            return folder;
        }

        internal void Rename(string newName)
        {
            Name = newName;
        }

        internal void RemoveFromParent()
        {
            if (ParentData != null) ParentData.FolderStore.Remove(this);
            if (ListData == null) return;
            foreach (File file in DescendantFiles()) ListData.ItemStore.Remove(file.ItemData);
            foreach (Folder folder in Descendants()) ListData.ItemStore.Remove(folder.ItemData);
            if (ItemData != null) ListData.ItemStore.Remove(ItemData);
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        private readonly Folder parent;

        internal FolderCollection(Folder parent) : base(() => parent.FolderStore.ToList()) { this.parent = parent; }

        /// <summary>The folder at the URL (a name under this folder, or a server-relative path), made if it is not there.</summary>
        public Folder Add(string url)
        {
            if (parent.FailIfMissing()) return new Folder(parent.OwnWeb, null, url) { Context = Context, MissingError = parent.MissingError };
            lock (SharePointStandIn.Sync)
            {
                string path = url.StartsWith("/") || url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? parent.OwnWeb.FullPath(url) : parent.ServerRelativeUrl.TrimEnd('/') + "/" + url.Trim('/');
                Folder start = path.StartsWith(parent.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase) ? parent : parent.OwnWeb.RootFolder;
                Folder folder = start.Ensure(path);
                ((IRefreshable)this).Refresh();
                return With(folder);
            }
        }

        public Folder GetByUrl(string url)
        {
            Folder folder;
            lock (SharePointStandIn.Sync) { folder = parent.OwnWeb.FindFolder(url.StartsWith("/") ? url : parent.ServerRelativeUrl.TrimEnd('/') + "/" + url); }
            return With(folder ?? new Folder(parent.OwnWeb, null, url) { MissingError = "File Not Found." });
        }
    }

    public class FileCreationInformation
    {
        public string Url { get; set; }
        public byte[] Content { get; set; }
        public Stream ContentStream { get; set; }
        public bool Overwrite { get; set; }
    }

    public class FileSaveBinaryInformation
    {
        public byte[] Content { get; set; }
        public Stream ContentStream { get; set; }
        public string ETag { get; set; }
    }

    public class FileInformation
    {
        internal FileInformation(Stream stream) { Stream = stream; }
        public Stream Stream { get; private set; }
    }

    public class File : ClientObject
    {
        internal Folder ParentData;
        internal ListItem ItemData;
        internal readonly List<FileVersion> VersionStore = new List<FileVersion>();
        private readonly string fixedUrl;
        private byte[] content = new byte[0];

        internal File(Folder parent, string name, string fixedUrl)
        {
            ParentData = parent;
            Name = name;
            this.fixedUrl = fixedUrl;
            TimeCreated = DateTime.UtcNow;
            TimeLastModified = TimeCreated;
            UniqueId = Guid.NewGuid();
            CheckOutType = CheckOutType.None;
            Level = FileLevel.Published;
            CheckInComment = string.Empty;
        }

        public string Name { get; private set; }
        public string ServerRelativeUrl { get { return ParentData == null ? fixedUrl : ParentData.ServerRelativeUrl.TrimEnd('/') + "/" + Name; } }
        public bool Exists { get { return MissingError == null; } }
        public Guid UniqueId { get; private set; }
        public long Length { get { return content.LongLength; } }
        public DateTime TimeCreated { get; private set; }
        public DateTime TimeLastModified { get; private set; }
        public string Title { get { return ItemData == null ? null : Convert.ToString(ItemData["Title"]); } }
        public int MajorVersion { get; private set; }
        public int MinorVersion { get; private set; }
        public int UIVersion { get { return MajorVersion * 512 + MinorVersion; } }
        public string UIVersionLabel { get { return MajorVersion + "." + MinorVersion; } }
        public FileLevel Level { get; private set; }
        public CheckOutType CheckOutType { get; private set; }
        public string CheckInComment { get; private set; }
        internal User AuthorData;
        internal User ModifiedByData;
        internal User CheckedOutByData;
        public User Author { get { return With(AuthorData ?? MissingUser()); } }
        public User ModifiedBy { get { return With(ModifiedByData ?? MissingUser()); } }
        public User CheckedOutByUser { get { return With(CheckedOutByData ?? MissingUser()); } }
        public FileVersionCollection Versions { get { return With(new FileVersionCollection(this)); } }

        public ListItem ListItemAllFields
        {
            get
            {
                if (ItemData != null) return With(ItemData);
                Web web = ParentData == null ? null : ParentData.OwnWeb;
                return new ListItem(new List(web, string.Empty, 0)) { Context = Context, MissingError = MissingError ?? "The object specified does not belong to a list." };
            }
        }

        private User MissingUser()
        {
            return new User(null, 0, string.Empty, string.Empty, string.Empty) { MissingError = "User cannot be found." };
        }

        private Web OwnWeb { get { return ParentData == null ? null : ParentData.OwnWeb; } }
        private List OwnList { get { return ParentData == null ? null : ParentData.ListData; } }

        internal byte[] Content { get { return content; } }

        /// <summary>
        /// Keeps new bytes. In a versioned library the former bytes become a version and the version number goes up
        /// (a minor one where minor versions are on), unless the file is checked out: then CheckIn makes the version.
        /// </summary>
        internal void Save(byte[] bytes)
        {
            User user = OwnWeb == null ? null : OwnWeb.CurrentUserData;
            bool first = MajorVersion == 0 && MinorVersion == 0;
            List list = OwnList;
            if (!first && CheckOutType == CheckOutType.None && list != null && list.EnableVersioning) KeepVersion();
            content = bytes ?? new byte[0];
            TimeLastModified = DateTime.UtcNow;
            ModifiedByData = user ?? ModifiedByData;
            if (first) AuthorData = user;
            if (CheckOutType != CheckOutType.None) return;
            if (first || (list != null && list.EnableVersioning)) NextVersion(list != null && list.EnableMinorVersions);
        }

        private void KeepVersion()
        {
            VersionStore.Add(new FileVersion(this, VersionStore.Count + 1, UIVersionLabel, content, TimeLastModified, ModifiedByData, CheckInComment));
        }

        private void NextVersion(bool minor)
        {
            if (minor) { MinorVersion++; Level = FileLevel.Draft; }
            else { MajorVersion++; MinorVersion = 0; Level = FileLevel.Published; }
        }

        public ClientResult<Stream> OpenBinaryStream()
        {
            FailIfMissing();
            return new ClientResult<Stream>(new MemoryStream(content, false));
        }

        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            File file;
            lock (SharePointStandIn.Sync) { file = context.Web.FindFile(serverRelativeUrl); }
            if (file == null) throw new WebException("The remote server returned an error: (404) Not Found.");
            return new FileInformation(new MemoryStream(file.content, false));
        }

        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            Web web = context.Web;
            string path = web.FullPath(serverRelativeUrl);
            int cut = path.LastIndexOf('/');
            lock (SharePointStandIn.Sync)
            {
                Folder folder = web.FindFolder(cut <= 0 ? "/" : path.Substring(0, cut));
                if (folder == null) throw new WebException("The remote server returned an error: (409) Conflict.");
                File existing = folder.FileStore.FirstOrDefault(f => string.Equals(f.Name, path.Substring(cut + 1), StringComparison.OrdinalIgnoreCase));
                if (existing != null && !overwriteIfExists) throw new WebException("The remote server returned an error: (412) Precondition Failed.");
                FileCollection.AddTo(folder, path.Substring(cut + 1), FileCollection.ReadAll(stream), true);
            }
        }

        public void SaveBinary(FileSaveBinaryInformation parameters)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync) { Save(parameters.Content ?? FileCollection.ReadAll(parameters.ContentStream)); }
        }

        public void CheckOut()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (CheckOutType != CheckOutType.None) { Context.Fail("The file \"" + ServerRelativeUrl + "\" is checked out for editing."); return; }
                if (OwnList != null && OwnList.EnableVersioning) KeepVersion();
                CheckOutType = CheckOutType.Online;
                CheckedOutByData = OwnWeb.CurrentUserData;
                Level = FileLevel.Checkout;
            }
        }

        public void CheckIn(string comment, CheckinType checkInType)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (CheckOutType == CheckOutType.None) { Context.Fail("The file \"" + ServerRelativeUrl + "\" is not checked out."); return; }
                CheckOutType = CheckOutType.None;
                CheckedOutByData = null;
                CheckInComment = comment ?? string.Empty;
                if (checkInType == CheckinType.OverwriteCheckIn) { Level = MinorVersion > 0 ? FileLevel.Draft : FileLevel.Published; return; }
                NextVersion(checkInType == CheckinType.MinorCheckIn);
            }
        }

        public void UndoCheckOut()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (CheckOutType == CheckOutType.None) return;
                CheckOutType = CheckOutType.None;
                CheckedOutByData = null;
                Level = MinorVersion > 0 ? FileLevel.Draft : FileLevel.Published;
                if (OwnList != null && OwnList.EnableVersioning && VersionStore.Count > 0)
                {
                    FileVersion last = VersionStore.Last();
                    VersionStore.Remove(last);
                    content = last.Content;
                }
            }
        }

        /// <summary>Makes a draft (minor) version the next major version.</summary>
        public void Publish(string comment)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (MinorVersion == 0) { Context.Fail("This file has already been published."); return; }
                KeepVersion();
                CheckInComment = comment ?? string.Empty;
                NextVersion(false);
            }
        }

        /// <summary>Takes back the published major version: the file becomes the draft that follows the last major version.</summary>
        public void UnPublish(string comment)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (Level != FileLevel.Published || MajorVersion == 0) { Context.Fail("This file is not published."); return; }
                KeepVersion();
                CheckInComment = comment ?? string.Empty;
                MajorVersion--;
                MinorVersion = Math.Max(1, VersionStore.Where(v => v.Major == MajorVersion).Select(v => v.Minor).DefaultIfEmpty(0).Max() + 1);
                Level = FileLevel.Draft;
            }
        }

        public void DeleteObject()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync) { RemoveFromFolder(); }
            RemoveFromParentCollection();
        }

        public ClientResult<Guid> Recycle()
        {
            DeleteObject();
            return new ClientResult<Guid>(Guid.NewGuid());
        }

        public void Update() { FailIfMissing(); }

        /// <summary>Moves the file (and its item) to the server-relative URL; the folder there must exist.</summary>
        public void MoveTo(string newUrl, MoveOperations flags)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                Folder target;
                string name;
                if (!Target(newUrl, (flags & MoveOperations.Overwrite) != 0, out target, out name)) return;
                if (target == ParentData && string.Equals(name, Name, StringComparison.OrdinalIgnoreCase)) return;
                List oldList = OwnList;
                ParentData.FileStore.Remove(this);
                Name = name;
                ParentData = target;
                target.FileStore.Add(this);
                if (oldList != target.ListData)
                {
                    if (oldList != null && ItemData != null) oldList.ItemStore.Remove(ItemData);
                    ItemData = null;
                    if (target.ListData != null) AttachItem(null);
                }
            }
        }

        public void CopyTo(string strNewUrl, bool bOverWrite)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                Folder target;
                string name;
                if (!Target(strNewUrl, bOverWrite, out target, out name)) return;
                File copy = FileCollection.AddTo(target, name, content, true);
                if (ItemData != null && copy.ItemData != null)
                {
                    foreach (KeyValuePair<string, object> p in ItemData.FieldValues.Where(p => !IsFileField(p.Key))) copy.ItemData.SetStored(p.Key, p.Value);
                }
            }
        }

        private static bool IsFileField(string name)
        {
            return new[] { "ID", "FileLeafRef", "FileRef", "FileDirRef", "FSObjType", "File_x0020_Size", "_UIVersionString", "Created", "Modified", "Author", "Editor" }
                .Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        private bool Target(string url, bool overwrite, out Folder target, out string name)
        {
            string path = OwnWeb.FullPath(url);
            int cut = path.LastIndexOf('/');
            name = path.Substring(cut + 1);
            target = OwnWeb.FindFolder(cut <= 0 ? "/" : path.Substring(0, cut));
            if (target == null) { Context.Fail("File Not Found."); return false; }
            string targetName = name;
            File existing = target.FileStore.FirstOrDefault(f => string.Equals(f.Name, targetName, StringComparison.OrdinalIgnoreCase));
            if (existing != null && existing != this)
            {
                if (!overwrite) { Context.Fail("A file with the name " + path + " already exists."); return false; }
                existing.RemoveFromFolder();
            }
            return true;
        }

        internal void AttachItem(ListItem item)
        {
            ItemData = item ?? new ListItem(ParentData.ListData);
            ItemData.FileData = this;
            ItemData.Register();
        }

        internal void Rename(string newName)
        {
            Name = newName;
        }

        internal void RemoveFromFolder()
        {
            if (ParentData != null) ParentData.FileStore.Remove(this);
            if (ItemData != null && OwnList != null) OwnList.ItemStore.Remove(ItemData);
        }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        private readonly Folder folder;

        internal FileCollection(Folder folder) : base(() => folder.FileStore.ToList()) { this.folder = folder; }

        /// <summary>Keeps the file's bytes in this folder (Url: a name, or a URL whose last part is the name).</summary>
        public File Add(FileCreationInformation parameters)
        {
            if (folder.FailIfMissing()) return new File(null, string.Empty, string.Empty) { Context = Context, MissingError = folder.MissingError };
            string name = (parameters.Url ?? string.Empty).Replace('\\', '/').TrimEnd('/').Split('/').Last();
            lock (SharePointStandIn.Sync)
            {
                File existing = folder.FileStore.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing != null && !parameters.Overwrite)
                {
                    Context.Fail("A file with the name " + existing.ServerRelativeUrl + " already exists.");
                    return With(existing);
                }
                File file = AddTo(folder, name, parameters.Content ?? ReadAll(parameters.ContentStream), parameters.Overwrite);
                ((IRefreshable)this).Refresh();
                return With(file);
            }
        }

        public File GetByUrl(string url)
        {
            File file;
            lock (SharePointStandIn.Sync) { file = folder.OwnWeb.FindFile(url.StartsWith("/") ? url : folder.ServerRelativeUrl.TrimEnd('/') + "/" + url); }
            return With(file ?? new File(null, url, url) { MissingError = "File Not Found." });
        }

        internal static File AddTo(Folder folder, string name, byte[] bytes, bool overwrite)
        {
            File file = folder.FileStore.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (file == null)
            {
                file = new File(folder, name, string.Empty);
                folder.FileStore.Add(file);
                if (folder.ListData != null) file.AttachItem(null);
            }
            file.Save(bytes);
            folder.TimeLastModified = DateTime.UtcNow;
            return file;
        }

        internal static byte[] ReadAll(Stream stream)
        {
            if (stream == null) return new byte[0];
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }

    public class FileVersion : ClientObject
    {
        private readonly File file;

        internal FileVersion(File file, int id, string label, byte[] content, DateTime created, User createdBy, string comment)
        {
            this.file = file;
            ID = id;
            VersionLabel = label;
            Content = content;
            Created = created;
            CreatedByData = createdBy;
            CheckInComment = comment;
        }

        internal byte[] Content { get; private set; }
        internal User CreatedByData;
        internal int Major { get { return int.Parse(VersionLabel.Split('.')[0]); } }
        internal int Minor { get { return int.Parse(VersionLabel.Split('.')[1]); } }

        public int ID { get; private set; }
        public string VersionLabel { get; private set; }
        public DateTime Created { get; private set; }
        public string CheckInComment { get; private set; }
        public bool IsCurrentVersion { get { return false; } }
        public int Size { get { return Content.Length; } }
        public string Url { get { return "_vti_history/" + (Major * 512 + Minor) + file.ServerRelativeUrl; } }
        public User CreatedBy { get { return With(CreatedByData ?? new User(null, 0, string.Empty, string.Empty, string.Empty) { MissingError = "User cannot be found." }); } }

        public ClientResult<Stream> OpenBinaryStream()
        {
            return new ClientResult<Stream>(new MemoryStream(Content, false));
        }
    }

    /// <summary>A file's earlier versions (the current one is the file itself).</summary>
    public class FileVersionCollection : ClientObjectCollection<FileVersion>
    {
        private readonly File file;

        internal FileVersionCollection(File file) : base(() => file.VersionStore.ToList()) { this.file = file; }

        public FileVersion GetById(int versionid)
        {
            FileVersion version;
            lock (SharePointStandIn.Sync) { version = file.VersionStore.FirstOrDefault(v => v.ID == versionid); }
            return With(version ?? new FileVersion(file, 0, "0.0", new byte[0], DateTime.MinValue, null, string.Empty) { MissingError = "Version does not exist." });
        }

        public void DeleteAll()
        {
            if (file.FailIfMissing()) return;
            lock (SharePointStandIn.Sync) { file.VersionStore.Clear(); }
            ((IRefreshable)this).Refresh();
        }

        public void DeleteByID(int vid)
        {
            lock (SharePointStandIn.Sync) { file.VersionStore.RemoveAll(v => v.ID == vid); }
            ((IRefreshable)this).Refresh();
        }

        public void DeleteByLabel(string versionlabel)
        {
            if (file.FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (file.VersionStore.RemoveAll(v => v.VersionLabel == versionlabel) == 0) Context.Fail("Version does not exist.");
            }
            ((IRefreshable)this).Refresh();
        }

        /// <summary>Makes the bytes of the labelled version the file's bytes again, as a new version.</summary>
        public void RestoreByLabel(string versionlabel)
        {
            if (file.FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                FileVersion version = file.VersionStore.FirstOrDefault(v => v.VersionLabel == versionlabel);
                if (version == null) { Context.Fail("Version does not exist."); return; }
                file.Save(version.Content);
            }
            ((IRefreshable)this).Refresh();
        }
    }
}
