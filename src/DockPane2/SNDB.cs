using System;
using System.Collections.Generic;

namespace DockPane2
{
    /// <summary>
    /// Keynote database of one model: its settings and its notes.
    /// </summary>
    internal class SNDB
    {
        internal SNDBSettings settings { get; }
        internal List<noteData> notes { get; set; } = new List<noteData>();

        internal SNDB(string name)
        {
            settings = new SNDBSettings(name);
        }
    }

    internal class SNDBSettings
    {
        internal string name { get; }
        /// <summary>
        /// Timestamp of the initialization; Util.GetTimestamp(DateTime.MinValue) until then.
        /// </summary>
        internal string initializeDate { get; set; } = Util.GetTimestamp(DateTime.MinValue).ToString();
        /// <summary>
        /// The keynote .txt file that the database is exported to; "" until the first export.
        /// </summary>
        internal string noteFilePath { get; set; } = "";

        internal SNDBSettings(string nm)
        {
            name = nm;
        }
    }
}
