// Stand-in for the Revit API, database side (Autodesk.Revit.DB and its Events, ExtensibleStorage,
// Attributes and ApplicationServices namespaces). Not Revit: a plain in-memory host that holds
// documents, elements, extensible storage and the keynote table, with only the members the add-in
// calls. The host-side members (creating documents, saving, raising events) are marked "host".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class InvalidOperationException : System.InvalidOperationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException() : base("Attempt to modify the model outside of transaction.") { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The application's events and facts; the host raises the events.</summary>
    public class ControlledApplication
    {
        public ControlledApplication(string versionNumber) { VersionNumber = versionNumber; }
        public string VersionNumber { get; }
        public string Username { get; set; } = Environment.UserName;

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;

        // host
        public void RaiseApplicationInitialized() { ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs()); }
        public void RaiseDocumentOpened(Autodesk.Revit.DB.Document doc) { DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(doc)); }
        public void RaiseDocumentClosed() { DocumentClosed?.Invoke(this, new DocumentClosedEventArgs()); }
        public void RaiseDocumentCreated(Autodesk.Revit.DB.Document doc) { DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs(doc)); }
        public void RaiseDocumentChanged(DocumentChangedEventArgs args) { DocumentChanged?.Invoke(this, args); }
        public void RaiseDocumentSynchronizedWithCentral(Autodesk.Revit.DB.Document doc) { DocumentSynchronizedWithCentral?.Invoke(this, new DocumentSynchronizedWithCentralEventArgs(doc)); }
    }
}

namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter { VIEWPORT_SHEET_NUMBER, KEY_VALUE }
    public enum PathType { Absolute, Relative }

    public class ElementSet { }

    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) { return obj is ElementId other && other.IntegerValue == IntegerValue; }
        public override int GetHashCode() { return IntegerValue; }
        public override string ToString() { return IntegerValue.ToString(); }
    }

    public class Parameter
    {
        readonly Element owner;
        string value;
        internal Parameter(Element owner, string value) { this.owner = owner; this.value = value; }
        public string AsString() { return value; }
        public bool Set(string value)
        {
            owner.Document.AssertModifiable();
            this.value = value;
            return true;
        }
    }

    public class Element
    {
        readonly Dictionary<BuiltInParameter, Parameter> parameters = new Dictionary<BuiltInParameter, Parameter>();
        readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();

        public Element(string name) { Name = name; }
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        public string Name { get; }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            Parameter p;
            return parameters.TryGetValue(parameterId, out p) ? p : null;
        }
        // host
        public void AddParameter(BuiltInParameter parameterId, string value) { parameters[parameterId] = new Parameter(this, value); }

        public void SetEntity(Entity entity)
        {
            Document.AssertModifiable();
            entities[entity.SchemaGUID] = entity;
        }
        public Entity GetEntity(Schema schema)
        {
            Entity e;
            return entities.TryGetValue(schema.GUID, out e) ? e : new Entity();
        }
    }

    public class View : Element
    {
        public View(string name) : base(name) { AddParameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER, null); }
    }

    public class ViewSheet : View
    {
        public ViewSheet(string number, string name) : base(name) { SheetNumber = number; }
        public string SheetNumber { get; }
    }

    /// <summary>A keynote tag: its key is the KEY_VALUE parameter.</summary>
    public class IndependentTag : Element
    {
        readonly Element tagged;
        public IndependentTag(View owner, Element tagged) : base("Keynote Tag")
        {
            OwnerViewId = owner.Id;
            this.tagged = tagged;
            AddParameter(BuiltInParameter.KEY_VALUE, "");
        }
        public ElementId OwnerViewId { get; }
        /// <summary>
        /// Here the text is always the KEY_VALUE key. In Revit, TagText is the text the tag
        /// displays, which depends on the tag's family.
        /// </summary>
        public string TagText { get { return get_Parameter(BuiltInParameter.KEY_VALUE).AsString(); } }
        public Element GetTaggedLocalElement() { return tagged; }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> items;
        public FilteredElementCollector(Document doc) { items = doc.elements.ToList(); }
        public FilteredElementCollector OfClass(Type type) { items = items.Where(type.IsInstanceOfType).ToList(); return this; }
        /// <summary>
        /// This returns the collector unchanged, so element types are kept. Revit's filter removes
        /// them.
        /// </summary>
        public FilteredElementCollector WhereElementIsNotElementType() { return this; }
        public IEnumerator<Element> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Document
    {
        internal readonly List<Element> elements = new List<Element>();
        internal readonly List<ElementId> added = new List<ElementId>();
        internal bool modifiable;
        int nextId = 1;

        // host: a model at the path ("" for a new, unsaved one), with one plan view and one wall
        public Document(ControlledApplication application, string path)
        {
            Application = application;
            SetPath(path);
            ProjectInformation = AddElement(new Element("Project Information"));
            KeynoteTable = (KeynoteTable)AddElement(new KeynoteTable());
            ActiveView = (View)AddElement(new View("Level 1"));
            AddElement(new Element("Basic Wall"));
            added.Clear();
        }

        public ControlledApplication Application { get; }
        public string Title { get; private set; }
        public string PathName { get; private set; }
        public bool IsWorkshared { get; set; }
        public bool IsModelInCloud { get; set; }
        public Element ProjectInformation { get; }
        // host
        public KeynoteTable KeynoteTable { get; }
        public View ActiveView { get; set; }

        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;

        public Element GetElement(ElementId id) { return elements.FirstOrDefault(e => e.Id.Equals(id)); }
        public Element GetElement(string uniqueId) { return elements.FirstOrDefault(e => e.UniqueId == uniqueId); }

        /// <summary>Revit refuses a change of the model while no transaction is started.</summary>
        internal void AssertModifiable()
        {
            if (!modifiable) { throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException(); }
        }

        void SetPath(string path)
        {
            PathName = path;
            Title = path.Length == 0 ? "Project1" : Path.GetFileName(path);
        }

        // host
        public Element AddElement(Element element)
        {
            element.Document = this;
            element.Id = new ElementId(nextId++);
            element.UniqueId = Guid.NewGuid().ToString();
            elements.Add(element);
            added.Add(element.Id);
            return element;
        }
        public void Save()
        {
            if (PathName.Length == 0) { throw new Autodesk.Revit.Exceptions.InvalidOperationException("Save As is needed first."); }
            DocumentSaved?.Invoke(this, new DocumentSavedEventArgs(this));
        }
        public void SaveAs(string path)
        {
            SetPath(path);
            DocumentSavedAs?.Invoke(this, new DocumentSavedAsEventArgs(this));
        }
    }

    public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

    /// <summary>The model can be changed only while one is started. On commit the host raises
    /// DocumentChanged with the name and the added elements.</summary>
    public class Transaction : IDisposable
    {
        readonly Document doc;
        readonly string name;
        TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document doc, string name) { this.doc = doc; this.name = name; }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started) { throw new Autodesk.Revit.Exceptions.InvalidOperationException("Transaction already started."); }
            doc.added.Clear();
            doc.modifiable = true;
            return status = TransactionStatus.Started;
        }
        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) { throw new Autodesk.Revit.Exceptions.InvalidOperationException("Transaction not started."); }
            status = TransactionStatus.Committed;
            doc.modifiable = false;
            var args = new DocumentChangedEventArgs(doc, name, doc.added.ToList());
            doc.added.Clear();
            doc.Application.RaiseDocumentChanged(args);
            return status;
        }
        public void Dispose()
        {
            if (status != TransactionStatus.Started) { return; }
            doc.elements.RemoveAll(e => doc.added.Contains(e.Id));
            doc.added.Clear();
            doc.modifiable = false;
            status = TransactionStatus.RolledBack;
        }
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) { return new ModelPath(path); }
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) { return path.Path; }
    }

    public class ExternalFileReference
    {
        readonly ModelPath path;
        internal ExternalFileReference(ModelPath path) { this.path = path; }
        public ModelPath GetAbsolutePath() { return path; }
    }

    public static class ExternalResourceTypes
    {
        public static class BuiltInExternalResourceTypes
        {
            public static readonly Guid KeynoteTable = new Guid("8A1C2B4E-0000-4000-8000-000000000001");
        }
    }

    public class ExternalResourceReference
    {
        internal ModelPath Path { get; private set; }
        /// <summary>
        /// Only the path is kept here, and the document, resource type and path type are ignored.
        /// Revit records these on the reference it creates.
        /// </summary>
        public static ExternalResourceReference CreateLocalResource(Document doc, Guid resourceType, ModelPath path, PathType pathType)
        {
            return new ExternalResourceReference { Path = path };
        }
    }

    public class KeyBasedTreeEntriesLoadResults { }

    public class KeyBasedTreeEntry
    {
        public string Key { get; internal set; }
        public string ParentKey { get; internal set; }
    }

    public class KeynoteEntry : KeyBasedTreeEntry
    {
        public string KeynoteText { get; internal set; }
    }

    public class KeyBasedTreeEntries : IEnumerable<KeyBasedTreeEntry>
    {
        readonly List<KeyBasedTreeEntry> entries;
        internal KeyBasedTreeEntries(List<KeyBasedTreeEntry> entries) { this.entries = entries; }
        public IEnumerator<KeyBasedTreeEntry> GetEnumerator() { return entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Entries read from the table's external file: tab-separated key, text, parent key.</summary>
    public class KeyBasedTreeEntryTable : Element
    {
        ModelPath file;
        List<KeyBasedTreeEntry> entries = new List<KeyBasedTreeEntry>();

        protected KeyBasedTreeEntryTable(string name) : base(name) { }

        public KeyBasedTreeEntries GetKeyBasedTreeEntries() { return entries.Count == 0 ? null : new KeyBasedTreeEntries(entries); }
        public ExternalFileReference GetExternalFileReference() { return file == null ? null : new ExternalFileReference(file); }

        /// <summary>
        /// The results argument is ignored here. In Revit, the load reports its problems through
        /// it.
        /// </summary>
        public void LoadFrom(ExternalResourceReference resource, KeyBasedTreeEntriesLoadResults results)
        {
            Document.AssertModifiable();
            file = resource.Path;
            entries = new List<KeyBasedTreeEntry>();
            if (!File.Exists(file.Path)) { return; }
            foreach (string line in File.ReadAllLines(file.Path))
            {
                string[] raw = line.Split('\t');
                if (raw[0].Length == 0) { continue; }
                entries.Add(new KeynoteEntry { Key = raw[0], KeynoteText = raw.Length > 1 ? raw[1] : "", ParentKey = raw.Length > 2 ? raw[2] : "" });
            }
        }
    }

    public class KeynoteTable : KeyBasedTreeEntryTable
    {
        internal KeynoteTable() : base("Keynote Table") { }
        public static KeynoteTable GetKeynoteTable(Document doc) { return doc.KeynoteTable; }
    }

    public class RelinquishOptions
    {
        /// <summary>
        /// The flag is ignored here. In Revit, passing true turns on every relinquish option.
        /// </summary>
        public RelinquishOptions(bool relinquishEverything) { }
        public bool StandardWorksets { get; set; }
    }

    public class TransactWithCentralOptions { }

    public static class WorksharingUtils
    {
        /// <summary>
        /// This does nothing here. In Revit, it hands the user's borrowed elements and worksets
        /// back to the central model.
        /// </summary>
        public static void RelinquishOwnership(Document doc, RelinquishOptions options, TransactWithCentralOptions transactOptions) { }
    }
}

namespace Autodesk.Revit.DB.Events
{
    using Autodesk.Revit.DB;

    public enum RevitAPIEventStatus { Completed, Cancelled }

    public class ApplicationInitializedEventArgs : EventArgs { }
    public class DocumentClosedEventArgs : EventArgs { }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
        public RevitAPIEventStatus Status { get; set; } = RevitAPIEventStatus.Completed;
    }
    public class DocumentOpenedEventArgs : DocumentEventArgs { public DocumentOpenedEventArgs(Document doc) : base(doc) { } }
    public class DocumentCreatedEventArgs : DocumentEventArgs { public DocumentCreatedEventArgs(Document doc) : base(doc) { } }
    public class DocumentSavedEventArgs : DocumentEventArgs { public DocumentSavedEventArgs(Document doc) : base(doc) { } }
    public class DocumentSavedAsEventArgs : DocumentEventArgs { public DocumentSavedAsEventArgs(Document doc) : base(doc) { } }
    public class DocumentSynchronizedWithCentralEventArgs : DocumentEventArgs { public DocumentSynchronizedWithCentralEventArgs(Document doc) : base(doc) { } }

    public class DocumentChangedEventArgs : EventArgs
    {
        readonly Document doc;
        readonly string transactionName;
        readonly ICollection<ElementId> addedIds;
        public DocumentChangedEventArgs(Document doc, string transactionName, ICollection<ElementId> addedIds)
        {
            this.doc = doc;
            this.transactionName = transactionName;
            this.addedIds = addedIds;
        }
        public Document GetDocument() { return doc; }
        public ICollection<string> GetTransactionNames() { return new List<string> { transactionName }; }
        public ICollection<ElementId> GetAddedElementIds() { return addedIds; }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Schema
    {
        static readonly Dictionary<Guid, Schema> registered = new Dictionary<Guid, Schema>();
        internal Schema(Guid guid, Dictionary<string, Type> fields) { GUID = guid; Fields = fields; registered[guid] = this; }
        public Guid GUID { get; }
        internal Dictionary<string, Type> Fields { get; }
        public static Schema Lookup(Guid guid)
        {
            Schema s;
            return registered.TryGetValue(guid, out s) ? s : null;
        }
    }

    public class FieldBuilder
    {
        public FieldBuilder SetDocumentation(string documentation) { return this; }
        /// <summary>
        /// The sub-schema GUID is dropped here, so an Entity field accepts an entity of any schema.
        /// Revit records the GUID on the field.
        /// </summary>
        public FieldBuilder SetSubSchemaGUID(Guid guid) { return this; }
    }

    public class SchemaBuilder
    {
        readonly Guid guid;
        readonly Dictionary<string, Type> fields = new Dictionary<string, Type>();
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        /// <summary>
        /// These four setters discard their arguments. Revit keeps the access levels, vendor id and
        /// name on the schema, and enforces Vendor write access against the calling add-in's vendor
        /// id.
        /// </summary>
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        public void SetVendorId(string vendorId) { }
        public void SetSchemaName(string name) { }
        public FieldBuilder AddSimpleField(string name, Type type) { fields.Add(name, type); return new FieldBuilder(); }
        public FieldBuilder AddArrayField(string name, Type type) { fields.Add(name, typeof(IList<>).MakeGenericType(type)); return new FieldBuilder(); }
        public Schema Finish() { return new Schema(guid, fields); }
    }

    public class Entity
    {
        readonly Schema schema;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { this.schema = schema; }
        public Guid SchemaGUID { get { return schema == null ? Guid.Empty : schema.GUID; } }
        public bool IsValid() { return schema != null; }

        public void Set<T>(string name, T value)
        {
            Type type;
            if (schema == null || !schema.Fields.TryGetValue(name, out type) || !type.IsAssignableFrom(typeof(T)))
            { throw new ArgumentException("No field '" + name + "' of type " + typeof(T).Name + " in the schema."); }
            values[name] = value;
        }
        public T Get<T>(string name)
        {
            if (schema == null || !schema.Fields.ContainsKey(name)) { throw new ArgumentException("No field '" + name + "' in the schema."); }
            object v;
            return values.TryGetValue(name, out v) ? (T)v : default(T);
        }
    }
}
