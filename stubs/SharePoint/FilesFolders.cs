// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): in-memory
// folders and files. A file keeps its bytes and, in a versioned library, its earlier versions; in a list, each file
// and folder has its list item.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum FileLevel { Published = 1, Draft = 2, Checkout = 255 }

    [Flags]
    public enum MoveOperations { None = 0, Overwrite = 1 }

    /// <summary>
    /// Changes made through this stub's folders, files and collections take effect in the in-memory
    /// store at the call, whereas the library queues each operation until the context's
    /// ExecuteQuery runs it on the server.
    /// </summary>
    public class Folder : ClientObject
    {
        internal readonly List<Folder> FolderStore = new List<Folder>();
        internal readonly List<File> FileStore = new List<File>();
        internal readonly Web OwnWeb;
        internal readonly List ListData;
        internal Folder ParentData;
        internal ListItem ItemData;
        private readonly string fixedUrl;

        /// <summary>A folder named by the last part of the URL; the URL stands as given while it has no parent.</summary>
        internal Folder(Web web, List list, string url)
        {
            OwnWeb = web;
            ListData = list;
            fixedUrl = url;
            Name = url.Split('/').Last();
        }

        public string Name { get; internal set; }

        public string ServerRelativeUrl
        {
            get { return ParentData == null ? (fixedUrl.Length == 0 ? "/" : fixedUrl) : ParentData.ServerRelativeUrl.TrimEnd('/') + "/" + Name; }
        }

        public FolderCollection Folders { get { return With(new FolderCollection(this)); } }
        public FileCollection Files { get { return With(new FileCollection(this)); } }

        /// <summary>The folder's list item; a web's or list's root folder has none.</summary>
        public ListItem ListItemAllFields
        {
            get
            {
                if (ItemData != null) return With(ItemData);
                return With(new ListItem(ListData ?? new List(OwnWeb, string.Empty, 0)) { Context = Context, MissingError = "The object specified does not belong to a list." });
            }
        }

        public void Update() { FailIfMissing(); }

        public void DeleteObject()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync) { RemoveFromParent(); }
            RemoveFromParentCollection();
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
        internal Folder AddChild(string name, List rootOf)
        {
            Folder child = new Folder(OwnWeb, rootOf ?? ListData, name) { ParentData = this };
            FolderStore.Add(child);
            if (rootOf == null && ListData != null)
            {
                child.ItemData = new ListItem(ListData) { FolderData = child };
                child.ItemData.Register();
                child.ItemData.SetStored("Title", name);
            }
            return child;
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

        /// <summary>The folder of that name (or path) beneath this folder, made with any folder on the way if not there.</summary>
        public Folder Add(string url)
        {
            if (FailIfMissing()) return With(new Folder(parent.OwnWeb, null, url));
            Folder folder = parent;
            lock (SharePointStandIn.Sync)
            {
                string path = url.StartsWith("/") || url.Contains("://") ? parent.OwnWeb.FullPath(url) : parent.ServerRelativeUrl.TrimEnd('/') + "/" + url.Trim('/');
                if (!path.StartsWith(parent.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)) folder = parent.OwnWeb.RootFolderData;
                string rest = path.Substring(Math.Min(path.Length, folder.ServerRelativeUrl.TrimEnd('/').Length));
                foreach (string name in rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    folder = folder.FolderStore.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) ?? folder.AddChild(name, null);
                }
            }
            Refresh();
            return With(folder);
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
    }

    public class File : ClientObject
    {
        internal Folder ParentData;
        internal ListItem ItemData;
        internal readonly List<FileVersion> VersionStore = new List<FileVersion>();
        private readonly string fixedUrl;
        private byte[] content = new byte[0];
        private int majorVersion;
        private int minorVersion;
        private User modifiedBy;

        internal File(Folder parent, string url)
        {
            ParentData = parent;
            fixedUrl = url;
            Name = url.Split('/').Last();
            TimeLastModified = DateTime.UtcNow;
            Level = FileLevel.Published;
            CheckInComment = string.Empty;
        }

        public string Name { get; internal set; }
        public string ServerRelativeUrl { get { return ParentData == null ? fixedUrl : ParentData.ServerRelativeUrl.TrimEnd('/') + "/" + Name; } }
        public long Length { get { return content.LongLength; } }
        public DateTime TimeLastModified { get; private set; }
        public int UIVersion { get { return majorVersion * 512 + minorVersion; } }
        public string UIVersionLabel { get { return majorVersion + "." + minorVersion; } }
        /// <summary>
        /// The library's File has CheckOut, CheckIn and UndoCheckOut, but this stub has none of
        /// them, so Level is never set to Checkout here.
        /// </summary>
        public FileLevel Level { get; private set; }
        public string CheckInComment { get; private set; }
        public FileVersionCollection Versions { get { return With(new FileVersionCollection(this)); } }

        public ListItem ListItemAllFields
        {
            get
            {
                if (ItemData != null) return With(ItemData);
                Web web = ParentData == null ? null : ParentData.OwnWeb;
                return With(new ListItem(new List(web, string.Empty, 0)) { Context = Context, MissingError = "The object specified does not belong to a list." });
            }
        }

        private List OwnList { get { return ParentData == null ? null : ParentData.ListData; } }
        private Web OwnWeb { get { return ParentData == null ? null : ParentData.OwnWeb; } }

        /// <summary>
        /// Keeps new bytes. Where the library keeps versions, the former bytes become a version and the number goes up
        /// (to the next draft where minor versions are on, else to the next major version); elsewhere it stays 1.0.
        /// </summary>
        internal void Save(byte[] bytes)
        {
            bool first = UIVersion == 0;
            List list = OwnList;
            bool versioned = list != null && list.EnableVersioning;
            if (!first && versioned) KeepVersion();
            content = bytes ?? new byte[0];
            TimeLastModified = DateTime.UtcNow;
            modifiedBy = OwnWeb == null ? null : OwnWeb.CurrentUserData ?? modifiedBy;
            if (first || versioned) NextVersion(versioned && list.EnableMinorVersions);
        }

        private void KeepVersion()
        {
            VersionStore.Add(new FileVersion(this, UIVersionLabel, content, TimeLastModified, modifiedBy, CheckInComment));
        }

        private void NextVersion(bool minor)
        {
            if (minor) { minorVersion++; Level = FileLevel.Draft; }
            else { majorVersion++; minorVersion = 0; Level = FileLevel.Published; }
        }

        /// <summary>
        /// The stream is ready at once in this stub; in the library, the ClientResult's Value is
        /// only filled in after ExecuteQuery has run.
        /// </summary>
        public ClientResult<Stream> OpenBinaryStream()
        {
            FailIfMissing();
            return new ClientResult<Stream>(new MemoryStream(content, false));
        }

        public void SaveBinary(FileSaveBinaryInformation parameters)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync) { Save(parameters.Content ?? FileCollection.ReadAll(parameters.ContentStream)); }
        }

        /// <summary>Makes the draft the next major version.</summary>
        public void Publish(string comment)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (Level == FileLevel.Published) { Report("This file has already been published."); return; }
                KeepVersion();
                CheckInComment = comment ?? string.Empty;
                NextVersion(false);
            }
        }

        /// <summary>Takes back the published version: the file becomes the draft that follows the previous major version.</summary>
        public void UnPublish(string comment)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (Level != FileLevel.Published || OwnList == null || !OwnList.EnableMinorVersions) { Report("This file is not published."); return; }
                KeepVersion();
                CheckInComment = comment ?? string.Empty;
                majorVersion--;
                minorVersion = VersionStore.Where(v => v.Major == majorVersion).Select(v => v.Minor).DefaultIfEmpty(0).Max() + 1;
                Level = FileLevel.Draft;
            }
        }

        public void DeleteObject()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync) { RemoveFromFolder(); }
            RemoveFromParentCollection();
        }

        /// <summary>Moves the file (with its item, which joins the target's list if that differs) to the URL; the folder there must exist.</summary>
        public void MoveTo(string newUrl, MoveOperations flags)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                Folder target;
                string name;
                if (!Target(newUrl, (flags & MoveOperations.Overwrite) != 0, out target, out name)) return;
                List oldList = OwnList;
                ParentData.FileStore.Remove(this);
                Name = name;
                ParentData = target;
                target.FileStore.Add(this);
                if (oldList == target.ListData) return;
                Dictionary<string, object> values = ItemData == null ? new Dictionary<string, object>() : ItemData.AllValues();
                if (oldList != null && ItemData != null) oldList.ItemStore.Remove(ItemData);
                ItemData = null;
                if (target.ListData != null) AttachItem(values);
            }
        }

        /// <summary>Copies the bytes and the item's own values to the URL; the folder there must exist.</summary>
        public void CopyTo(string strNewUrl, bool bOverWrite)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                Folder target;
                string name;
                if (!Target(strNewUrl, bOverWrite, out target, out name)) return;
                File copy = FileCollection.AddTo(target, name, content);
                if (ItemData != null && copy.ItemData != null)
                {
                    foreach (KeyValuePair<string, object> p in ItemData.AllValues().Where(p => !IsItemOwn(p.Key))) copy.ItemData.SetStored(p.Key, p.Value);
                }
            }
        }

        /// <summary>Values that belong to the item itself (its id, place, dates and authors), not copied to another item.</summary>
        private static bool IsItemOwn(string name)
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
            if (target == null) { Report("File Not Found."); return false; }
            File existing = target.FileStore.FirstOrDefault(f => string.Equals(f.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase));
            if (existing != null && existing != this)
            {
                if (!overwrite) { Report("A file with the name " + path + " already exists."); return false; }
                existing.RemoveFromFolder();
            }
            return true;
        }

        /// <summary>Gives the file a new item in its folder's list, with the given values of an earlier item.</summary>
        internal void AttachItem(Dictionary<string, object> values)
        {
            ItemData = new ListItem(ParentData.ListData) { FileData = this };
            ItemData.Register();
            foreach (KeyValuePair<string, object> p in values.Where(p => !IsItemOwn(p.Key))) ItemData.SetStored(p.Key, p.Value);
        }

        internal void RemoveFromFolder()
        {
            if (ItemData != null && OwnList != null) OwnList.ItemStore.Remove(ItemData);
            if (ParentData != null) ParentData.FileStore.Remove(this);
        }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        private readonly Folder folder;

        internal FileCollection(Folder folder) : base(() => folder.FileStore.ToList()) { this.folder = folder; }

        /// <summary>Keeps the file's bytes in this folder (Url: the name, or a URL whose last part is the name).</summary>
        public File Add(FileCreationInformation parameters)
        {
            string name = (parameters.Url ?? string.Empty).Replace('\\', '/').TrimEnd('/').Split('/').Last();
            if (FailIfMissing()) return With(new File(null, name));
            File file;
            lock (SharePointStandIn.Sync)
            {
                file = folder.FileStore.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (file != null && !parameters.Overwrite)
                {
                    Report("A file with the name " + file.ServerRelativeUrl + " already exists.");
                    return With(file);
                }
                file = AddTo(folder, name, parameters.Content ?? ReadAll(parameters.ContentStream));
            }
            Refresh();
            return With(file);
        }

        /// <summary>Saves the bytes as the named file of the folder, made (with its item) if not there.</summary>
        internal static File AddTo(Folder folder, string name, byte[] bytes)
        {
            File file = folder.FileStore.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (file == null)
            {
                file = new File(folder, name);
                folder.FileStore.Add(file);
                if (folder.ListData != null) file.AttachItem(new Dictionary<string, object>());
            }
            file.Save(bytes);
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
        private readonly User createdBy;
        private readonly File file;

        internal FileVersion(File file, string label, byte[] content, DateTime created, User createdBy, string comment)
        {
            VersionLabel = label;
            Content = content;
            this.file = file;
            Created = created;
            this.createdBy = createdBy;
            CheckInComment = comment;
        }

        internal byte[] Content { get; private set; }
        internal int Major { get { return int.Parse(VersionLabel.Split('.')[0]); } }
        internal int Minor { get { return int.Parse(VersionLabel.Split('.')[1]); } }

        public string VersionLabel { get; private set; }
        public DateTime Created { get; private set; }
        public string CheckInComment { get; private set; }
        public int Size { get { return Content.Length; } }

        /// <summary>The version's URL from the web, as SharePoint gives it: "_vti_history/{512 × major + minor}/{file's path in the web}".</summary>
        public string Url
        {
            get { return "_vti_history/" + (Major * 512 + Minor) + file.ServerRelativeUrl.Substring(file.ParentData.OwnWeb.ServerRelativeUrl.TrimEnd('/').Length); }
        }

        /// <summary>A kept version is never the current one: the current version is the file itself.</summary>
        public bool IsCurrentVersion { get { return false; } }

        public User CreatedBy
        {
            get { return With(createdBy ?? new User(null, 0, string.Empty, string.Empty, string.Empty) { Context = Context, MissingError = "User cannot be found." }); }
        }
    }

    /// <summary>A file's earlier versions.</summary>
    public class FileVersionCollection : ClientObjectCollection<FileVersion>
    {
        private readonly File file;

        internal FileVersionCollection(File file) : base(() => file.VersionStore.ToList()) { this.file = file; }

        public void DeleteAll()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync) { file.VersionStore.Clear(); }
            Refresh();
        }

        public void DeleteByLabel(string versionlabel)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (file.VersionStore.RemoveAll(v => v.VersionLabel == versionlabel) == 0) Report("Version does not exist.");
            }
            Refresh();
        }

        /// <summary>Makes the labelled version's bytes the file's bytes again, as a new version.</summary>
        public void RestoreByLabel(string versionlabel)
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                FileVersion version = file.VersionStore.FirstOrDefault(v => v.VersionLabel == versionlabel);
                if (version == null) { Report("Version does not exist."); return; }
                file.Save(version.Content);
            }
            Refresh();
        }
    }
}
