using System;
using System.Collections.Generic;

namespace DockPane2
{
    /// <summary>
    /// Keynote with its edit history. Tag, text and parent are those of the newest edit
    /// (_editHistory[0]); the note's id is the id of its first edit.
    /// </summary>
    internal class noteData
    {
        internal string _id { get; }
        internal bool _active { get; set; } = true;
        internal List<editData> _editHistory { get; } = new List<editData>();

        /// <summary>
        /// Parent tag as read from a keynote file; CmdReconcile turns it into the parent id.
        /// </summary>
        internal string parentTag { get; set; }

        internal string tag { get { return _editHistory[0]._tag; } }
        internal string note { get { return _editHistory[0]._note; } }
        /// <summary>
        /// Parent note id, "0" for the root.
        /// </summary>
        internal string parent { get { return _editHistory[0]._parent_id; } }

        internal noteData(string tg, string nt, string p_id, string usr)
            : this(tg, nt, p_id, usr, Util.GetTimestamp(DateTime.Now).ToString())
        {
        }

        internal noteData(string tg, string nt, string p_id, string usr, string id)
            : this(new editData(tg, nt, p_id, usr, id))
        {
        }

        internal noteData(editData firstEdit)
        {
            _id = firstEdit._id;
            _editHistory.Add(firstEdit);
        }

        internal void AddEdit(editData edit)
        {
            _editHistory.Insert(0, edit);
        }

        internal void setParent(string p_id)
        {
            _editHistory[0]._parent_id = p_id;
        }

        internal void Disable()
        {
            _active = false;
        }

        internal void Restore()
        {
            _active = true;
        }
    }

    /// <summary>
    /// The command queued for the external event, with the note it works on.
    /// </summary>
    internal class ActionCommand
    {
        internal CommandType cmdType { get; set; } = CommandType.Wait;
        internal noteData cmdData { get; set; }
    }
}
