// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): in-memory
// list fields (columns, added from their schema XML) and the content type name of an item.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    [Flags]
    public enum AddFieldOptions { DefaultValue = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4, AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddFieldCheckDisplayName = 32 }

    public class Field : ClientObject
    {
        private readonly List<Field> owner;

        /// <summary>A field from its schema: internal name from Name (spaces as "_x0020_"), title from DisplayName.</summary>
        internal Field(List<Field> owner, string schemaXml)
        {
            this.owner = owner;
            XElement schema = XElement.Parse(schemaXml);
            string name = (string)schema.Attribute("Name") ?? (string)schema.Attribute("StaticName") ?? (string)schema.Attribute("DisplayName") ?? string.Empty;
            // Only spaces are encoded here, whereas SharePoint encodes other special characters of
            // a name in the same way.
            InternalName = name.Replace(" ", "_x0020_");
            Title = (string)schema.Attribute("DisplayName") ?? name;
        }

        public string InternalName { get; internal set; }
        public string Title { get; set; }
        internal bool Standard { get; set; }

        /// <summary>
        /// This only checks for a missing field. A changed Title is already in the store, since the
        /// stored field is the same object, whereas CSOM sends the change at ExecuteQuery.
        /// </summary>
        public void Update() { FailIfMissing(); }

        public void DeleteObject()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (Standard) { Report("You cannot delete a hidden column."); return; }
                // The field is removed at once, whereas CSOM waits for ExecuteQuery.
                owner.Remove(this);
            }
            RemoveFromParentCollection();
        }

        /// <summary>The columns every new list has (a library also has its file columns).</summary>
        internal static void AddStandardFields(List list)
        {
            string[] common = { "ID|ID", "Title|Title", "Created|Created", "Modified|Modified", "Author|Created By", "Editor|Modified By",
                "ContentTypeId|Content Type ID", "ContentType|Content Type", "FSObjType|Item Type", "FileRef|URL Path", "FileDirRef|Path",
                "FileLeafRef|Name", "LinkTitle|Title", "_UIVersionString|Version" };
            string[] library = { "File_x0020_Size|File Size", "LinkFilename|Name", "CheckoutUser|Checked Out To" };
            foreach (string spec in list.IsLibrary ? common.Concat(library) : common)
            {
                string[] p = spec.Split('|');
                XElement schema = new XElement("Field", new XAttribute("Name", p[0]), new XAttribute("DisplayName", p[1]));
                list.FieldStore.Add(new Field(list.FieldStore, schema.ToString()) { Standard = true });
            }
        }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        private readonly List<Field> store;

        internal FieldCollection(List list) : base(() => list.FieldStore.ToList()) { store = list.FieldStore; }

        /// <summary>Adds the field; a taken internal name gets a number added, as SharePoint does ("ContractId" then "ContractId0").</summary>
        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            Field field = new Field(store, schemaXml);
            if (FailIfMissing()) return With(field);
            lock (SharePointStandIn.Sync)
            {
                if ((options & AddFieldOptions.AddFieldCheckDisplayName) != 0 && store.Any(f => string.Equals(f.Title, field.Title, StringComparison.OrdinalIgnoreCase)))
                {
                    Report("A duplicate field name \"" + field.Title + "\" was found.");
                    return With(field);
                }
                string name = field.InternalName;
                for (int i = 0; store.Any(f => string.Equals(f.InternalName, field.InternalName, StringComparison.OrdinalIgnoreCase)); i++)
                    field.InternalName = name + i;
                // The field is added to the list's store at once, whereas CSOM sends the new field
                // at the next ExecuteQuery.
                store.Add(field);
            }
            Refresh();
            return With(field);
        }

        public Field GetByInternalNameOrTitle(string strName)
        {
            Field field;
            lock (SharePointStandIn.Sync)
            {
                field = store.FirstOrDefault(f => string.Equals(f.InternalName, strName, StringComparison.OrdinalIgnoreCase))
                    ?? store.FirstOrDefault(f => string.Equals(f.Title, strName, StringComparison.OrdinalIgnoreCase));
            }
            if (field != null) return With(field);
            return With(new Field(store, new XElement("Field", new XAttribute("Name", strName ?? string.Empty)).ToString())
            {
                Context = Context,
                MissingError = "Column '" + strName + "' does not exist. It may have been deleted by another user."
            });
        }
    }

    /// <summary>An item's content type: Document, Folder or Item.</summary>
    public class ContentType : ClientObject
    {
        internal ContentType(string name) { Name = name; }
        public string Name { get; private set; }
    }
}
