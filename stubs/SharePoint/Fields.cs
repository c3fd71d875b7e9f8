// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): in-memory
// fields (site and list columns, added from their schema XML) and content types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum FieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8, Number = 9,
        Currency = 10, URL = 11, Computed = 12, Threading = 13, Guid = 14, MultiChoice = 15, GridChoice = 16, Calculated = 17,
        File = 18, Attachments = 19, User = 20, Recurrence = 21, CrossProjectLink = 22, ModStat = 23, Error = 24, ContentTypeId = 25
    }

    [Flags]
    public enum AddFieldOptions { DefaultValue = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4, AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddFieldCheckDisplayName = 32 }

    public class Field : ClientObject
    {
        private readonly List<Field> owner;

        internal Field(List<Field> owner, string schemaXml)
        {
            this.owner = owner;
            Id = Guid.NewGuid();
            SchemaXml = schemaXml;
            XElement schema = XElement.Parse(schemaXml);
            string name = (string)schema.Attribute("Name") ?? (string)schema.Attribute("StaticName") ?? (string)schema.Attribute("DisplayName");
            InternalName = name.Replace(" ", "_x0020_");
            StaticName = InternalName;
            Title = (string)schema.Attribute("DisplayName") ?? name;
            TypeAsString = (string)schema.Attribute("Type") ?? "Text";
            FieldType kind;
            FieldTypeKind = Enum.TryParse(TypeAsString, true, out kind) ? kind : FieldType.Invalid;
            Group = (string)schema.Attribute("Group");
            Description = (string)schema.Attribute("Description");
            Required = string.Equals((string)schema.Attribute("Required"), "TRUE", StringComparison.OrdinalIgnoreCase);
            Hidden = string.Equals((string)schema.Attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase);
            ReadOnlyField = string.Equals((string)schema.Attribute("ReadOnly"), "TRUE", StringComparison.OrdinalIgnoreCase);
            XElement defaultValue = schema.Element("Default");
            DefaultValue = defaultValue == null ? null : defaultValue.Value;
        }

        public Guid Id { get; private set; }
        public string InternalName { get; private set; }
        public string StaticName { get; private set; }
        public string Title { get; set; }
        public string TypeAsString { get; private set; }
        public FieldType FieldTypeKind { get; private set; }
        public string Group { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnlyField { get; set; }
        public string DefaultValue { get; set; }
        public string SchemaXml { get; private set; }
        public bool CanBeDeleted { get { return !Standard; } }
        internal bool Standard { get; set; }

        public void Update() { FailIfMissing(); }

        public void DeleteObject()
        {
            if (FailIfMissing()) return;
            lock (SharePointStandIn.Sync)
            {
                if (Standard) { Context.Fail("You cannot delete a hidden column."); return; }
                owner.Remove(this);
            }
            RemoveFromParentCollection();
        }

        /// <summary>The columns every new list has, as on SharePoint (a library also has its file columns).</summary>
        internal static void AddStandardFields(List list)
        {
            string[] common = { "ID|Counter|ID", "Title|Text|Title", "Created|DateTime|Created", "Modified|DateTime|Modified", "Author|User|Created By",
                "Editor|User|Modified By", "ContentTypeId|ContentTypeId|Content Type ID", "ContentType|Computed|Content Type", "FSObjType|Lookup|Item Type",
                "FileRef|Lookup|URL Path", "FileDirRef|Lookup|Path", "FileLeafRef|File|Name", "LinkTitle|Computed|Title", "_UIVersionString|Text|Version" };
            string[] library = { "File_x0020_Size|Lookup|File Size", "LinkFilename|Computed|Name", "CheckoutUser|User|Checked Out To" };
            foreach (string spec in list.IsLibrary ? common.Concat(library) : common)
            {
                string[] p = spec.Split('|');
                XElement schema = new XElement("Field", new XAttribute("Name", p[0]), new XAttribute("Type", p[1]), new XAttribute("DisplayName", p[2]));
                list.FieldStore.Add(new Field(list.FieldStore, schema.ToString()) { Standard = true });
            }
        }
    }

    /// <summary>A web's or list's fields.</summary>
    public class FieldCollection : ClientObjectCollection<Field>
    {
        private readonly List<Field> store;

        internal FieldCollection(Web web, List list) : base(() => (list == null ? web.FieldStore : list.FieldStore).ToList())
        {
            store = list == null ? web.FieldStore : list.FieldStore;
        }

        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            lock (SharePointStandIn.Sync)
            {
                Field field = new Field(store, schemaXml);
                Field same = store.FirstOrDefault(f => string.Equals(f.InternalName, field.InternalName, StringComparison.OrdinalIgnoreCase));
                if (same != null)
                {
                    Context.Fail("A duplicate field name \"" + field.InternalName + "\" was found.");
                    return With(same);
                }
                store.Add(field);
                ((IRefreshable)this).Refresh();
                return With(field);
            }
        }

        public Field Add(Field field)
        {
            return AddFieldAsXml(field.SchemaXml, false, AddFieldOptions.DefaultValue);
        }

        public Field GetByInternalNameOrTitle(string strName)
        {
            return Find(f => string.Equals(f.InternalName, strName, StringComparison.OrdinalIgnoreCase) || string.Equals(f.Title, strName, StringComparison.OrdinalIgnoreCase), strName);
        }

        public Field GetByTitle(string title)
        {
            return Find(f => string.Equals(f.Title, title, StringComparison.OrdinalIgnoreCase), title);
        }

        public Field GetById(Guid id)
        {
            return Find(f => f.Id == id, id.ToString());
        }

        private Field Find(Func<Field, bool> match, string name)
        {
            Field field;
            lock (SharePointStandIn.Sync) { field = store.FirstOrDefault(match); }
            if (field != null) return With(field);
            return new Field(store, new XElement("Field", new XAttribute("Name", name ?? string.Empty)).ToString())
            {
                Context = Context,
                MissingError = "Column '" + name + "' does not exist. It may have been deleted by another user."
            };
        }
    }

    public class ContentType : ClientObject
    {
        internal ContentType(string id, string name)
        {
            StringId = id;
            Name = name;
            Id = new ContentTypeId(id);
        }

        public ContentTypeId Id { get; private set; }
        public string StringId { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public bool Hidden { get; set; }

        public void Update(bool updateChildren) { FailIfMissing(); }
    }

    public class ContentTypeId : ClientValueObject
    {
        private readonly string id;
        internal ContentTypeId(string id) { this.id = id; }
        public string StringValue { get { return id; } }
        public override string ToString() { return id; }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        internal ContentTypeCollection(Web web, List list) : base(() => (list == null ? web.ContentTypeStore : list.ContentTypeStore).ToList()) { }
    }
}
