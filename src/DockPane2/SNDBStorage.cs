/*
 * Copies the in-memory keynote database to and from one extensible-storage entity on the model's
 * project information element. WriteDB packs the settings and every note, each note with its
 * active flag and its whole edit history, into nested entities of three schemas. Edits are stored
 * through EditDataSchema and editData's own packing. ReadDB reverses this, rebuilding each note
 * from its history. The schemas are created on first use and looked up by GUID after that, so the
 * same definitions serve every document in the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace DockPane2
{
    /// <summary>
    /// Keeps the whole database (settings, notes, active flags and edit histories) in the model's
    /// extensible storage, on the project information element.
    /// </summary>
    internal class SNDBStorage
    {
        /// <summary>
        /// This sets an entity on the model, so it must run inside a started transaction. Each call
        /// replaces the whole stored database, keeping the notes in their list order.
        /// </summary>
        internal void WriteDB(Document doc, SNDB sndb)
        {
            App.DebugPrint("  -- WriteDB: " + sndb.notes.Count + " notes");
            Entity settings = new Entity(SettingsSchema());
            settings.Set("name", sndb.settings.name);
            settings.Set("initializeDate", sndb.settings.initializeDate);
            settings.Set("noteFilePath", sndb.settings.noteFilePath);

            Entity database = new Entity(DatabaseSchema());
            database.Set("settings", settings);
            database.Set<IList<Entity>>("notes", sndb.notes.Select(PackNote).ToList());
            doc.ProjectInformation.SetEntity(database);
        }

        /// <summary>
        /// Returns null when the model holds no database.
        /// </summary>
        internal static SNDB ReadDB(Document doc)
        {
            // A plain Lookup is used here, not DatabaseSchema(), so reading never registers a
            // schema. If no schema is registered in the session, no database can be stored in the
            // model either.
            Schema schema = Schema.Lookup(new Guid(App.GUID_schema_database));
            if (null == schema) { return null; }
            Entity database = doc.ProjectInformation.GetEntity(schema);
            // GetEntity gives an invalid entity when the element carries none under this schema.
            if (!database.IsValid()) { return null; }

            Entity settings = database.Get<Entity>("settings");
            SNDB sndb = new SNDB(settings.Get<string>("name"));
            sndb.settings.initializeDate = settings.Get<string>("initializeDate");
            sndb.settings.noteFilePath = settings.Get<string>("noteFilePath");
            // Notes come back in their stored order. parentTag is not stored, so every note read
            // here has it null.
            sndb.notes = database.Get<IList<Entity>>("notes").Select(UnpackNote).ToList();
            App.DebugPrint("  -- ReadDB: " + sndb.notes.Count + " notes");
            return sndb;
        }

        private static Entity PackNote(noteData note)
        {
            Entity e = new Entity(NoteSchema());
            e.Set("_active", note._active);
            // The edits are kept in _editHistory order, which is newest first, because AddEdit
            // inserts at index 0.
            e.Set<IList<Entity>>("_editHistory", note._editHistory.Select(edit => edit.PackEdit()).ToList());
            return e;
        }

        private static noteData UnpackNote(Entity e)
        {
            // Stored newest first; the note is rebuilt from its first edit, then each later one.
            List<editData> edits = e.Get<IList<Entity>>("_editHistory").Select(entity => new editData(entity)).ToList();
            // A stored note with an empty history would throw ArgumentOutOfRangeException here.
            // Example with stored edits [c, b, a]: the note is made from a, which also gives it
            // a's id. Then AddEdit(b) and AddEdit(c) each go to the front, leaving [c, b, a]
            // again.
            noteData note = new noteData(edits[edits.Count - 1]);
            for (int i = edits.Count - 2; i >= 0; i--) { note.AddEdit(edits[i]); }
            note._active = e.Get<bool>("_active");
            return note;
        }

        private static Schema DatabaseSchema()
        {
            return GetSchema(App.GUID_schema_database, BuildOptionStrings.StringName.SchemaName_Database, "", builder =>
            {
                // The sub-schemas are fetched, and built if needed, inside this lambda. Both are
                // therefore registered before the database schema is finished, and their GUIDs are
                // available to link.
                builder.AddSimpleField("settings", typeof(Entity)).SetSubSchemaGUID(SettingsSchema().GUID);
                builder.AddArrayField("notes", typeof(Entity)).SetSubSchemaGUID(NoteSchema().GUID);
            });
        }

        private static Schema SettingsSchema()
        {
            // The settings schema reuses the database schema's name string, with "_settings"
            // appended.
            return GetSchema(App.GUID_schema_settings, BuildOptionStrings.StringName.SchemaName_Database, "_settings", builder =>
            {
                builder.AddSimpleField("name", typeof(string));
                builder.AddSimpleField("initializeDate", typeof(string));
                builder.AddSimpleField("noteFilePath", typeof(string));
            });
        }

        private static Schema NoteSchema()
        {
            return GetSchema(App.GUID_schema_notes, BuildOptionStrings.StringName.SchemaName_Note, "", builder =>
            {
                builder.AddSimpleField("_active", typeof(bool));
                builder.AddArrayField("_editHistory", typeof(Entity)).SetSubSchemaGUID(EditDataSchema.GetSchema().GUID);
            });
        }

        /// <summary>
        /// Reuses a schema already registered under the GUID, as EditDataSchema does.
        /// </summary>
        private static Schema GetSchema(string guid, BuildOptionStrings.StringName name, string suffix, Action<SchemaBuilder> addFields)
        {
            Schema schema = Schema.Lookup(new Guid(guid));
            // Reusing the registered schema means each GUID is built only once per session,
            // however many times the schema is asked for.
            if (null != schema) { return schema; }

            SchemaBuilder schemaBuilder = new SchemaBuilder(new Guid(guid));
            schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
            // With Vendor write access, Revit lets only an add-in carrying the vendor id set on
            // the next line write entities of this schema. Anyone may read them.
            schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
            schemaBuilder.SetVendorId(BuildOptionStrings.getString(BuildOptionStrings.StringName.VendorID));
            schemaBuilder.SetSchemaName(BuildOptionStrings.getString(name) + suffix);
            // The caller's fields are added last, after the GUID, access levels and name are set,
            // and just before Finish registers the schema.
            addFields(schemaBuilder);
            return schemaBuilder.Finish();
        }
    }
}
