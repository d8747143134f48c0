/*
 * Defines the extensible-storage schema that editData entities are written with. GetSchema returns
 * the schema already registered under the fixed GUID, or builds and registers it once per session.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace DockPane2
{
    using Res = Properties.Resources;

    /// <summary>
    /// Identify edit type and provide necessary requirement functions.
    /// </summary>
    internal static class EditDataSchema
    {
        /// <summary>
        /// Must equal editData.editSchemaId, because editData rejects entities whose schema GUID
        /// differs.
        /// </summary>
        private static readonly Guid schemaGuid = new Guid("7D0B6E52-777C-11E6-BDF4-0800200C9A66");

        /// <summary>
        /// Produce/identify schema for edit json
        /// </summary>
        internal static Schema GetSchema()
        {
            // check for previous construct
            Schema schema = Schema.Lookup(schemaGuid);
            if(null != schema) { return schema; }

            // build new schema
            SchemaBuilder schemaBuilder = new SchemaBuilder(schemaGuid);
            // Anyone may read these entities, but only code using the vendor id set below may
            // write them.
            schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
            schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
            schemaBuilder.SetVendorId(BuildOptionStrings.getString(BuildOptionStrings.StringName.VendorID));
            schemaBuilder.SetSchemaName(BuildOptionStrings.getString(BuildOptionStrings.StringName.SchemaName_Edit));

            // add identifiers
            schemaBuilder.AddSimpleField("_id", typeof(string)).SetDocumentation("The unique note identifier. This should not be edited manually under any circumstances.");
            // All five fields are strings, and their names must match the keys editData uses in
            // Get and Set.
            schemaBuilder.AddSimpleField("_parent_id", typeof(string)).SetDocumentation("The unique identifier for the parent of this keynote.");
            schemaBuilder.AddSimpleField("_tag", typeof(string)).SetDocumentation("The editable note tag parameter - the way that Revit will display the keynote in the built in toolbox and the 'id' of the note in the .txt file.");
            schemaBuilder.AddSimpleField("_note", typeof(string)).SetDocumentation("StiKeynote note contents.");
            schemaBuilder.AddSimpleField("_user", typeof(string)).SetDocumentation("The name of the user who made the referenced edit");

            // Finish registers the schema, so later GetSchema calls in the session return it
            // through Lookup.
            return schemaBuilder.Finish();
        }
    }
}
