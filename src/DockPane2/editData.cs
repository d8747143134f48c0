/*
 * One keynote edit: a tag, note text, parent id and user, with its own id. The first constructor
 * stamps a new id from the current time, the second keeps a given id, and the third fills fields
 * from a stored entity. PackEdit writes the same five fields back into an entity.
 */
using System;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace DockPane2
{
    /// <summary>
    /// Edit associated with keynote
    /// </summary>
    internal class editData
    {
        internal string _id { get; }
        internal string _user { get; set; }
        internal string _parent_id { get; set; }
        internal string _tag { get; }
        internal string _note { get; }

        /// <summary>
        /// Matches the GUID in EditDataSchema; an entity under any other schema is ignored by the
        /// Entity constructor.
        /// </summary>
        private readonly Guid editSchemaId = new Guid("7D0B6E52-777C-11E6-BDF4-0800200C9A66");

        internal editData(string tg, string nt, string p_id, string usr)
        {
            // The id is a timestamp, so two edits made within the same timestamp tick get the same
            // id.
            _id = Util.GetTimestamp(DateTime.Now).ToString();
            _user = usr;
            _note = nt;
            _tag = tg;
            _parent_id = p_id;
        }

        internal editData(string tg, string nt, string p_id, string usr, string id)
        {
            _id = id;
            _user = usr;
            _note = nt;
            _tag = tg;
            _parent_id = p_id;
        }

        /// <summary>
        /// Revit storage function
        /// </summary>
        /// <param name="editEntity"></param>
        internal editData(Entity editEntity)
        {
            // Check if valid schema workload has been established in DB
            if (editEntity == null || !editEntity.IsValid() || editEntity.SchemaGUID != editSchemaId) { return; }

            // Fill editData fields with stored data
            _id = editEntity.Get<string>("_id");
            // An entity that fails the check above returns early and leaves every field null.
            _user = editEntity.Get<string>("_user");
            _note = editEntity.Get<string>("_note");
            _tag = editEntity.Get<string>("_tag");
            _parent_id = editEntity.Get<string>("_parent_id");
        }

        internal Entity PackEdit()
        {
            // GetSchema registers the schema on first use, so PackEdit can be called before any
            // schema exists.
            Entity e = new Entity(EditDataSchema.GetSchema());

            e.Set("_id", _id);
            e.Set("_user", _user);
            e.Set("_note", _note);
            e.Set("_tag", _tag);
            e.Set("_parent_id", _parent_id);

            return e;
        }
    }
}
