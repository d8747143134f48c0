/*
 * Holds six plain fields for one window record, with no behavior of its own.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System.Windows.Forms;
using Autodesk.Revit.ApplicationServices;

namespace CalvoMex
{
    /// <summary>
    /// As a struct, assigning it copies every field, so changes to a copy leave the original
    /// unchanged.
    /// </summary>
    internal struct Window
    {
        internal string path;
        internal string text;
        internal string internal_text;
        internal string class_name;
        internal int level;
        internal int parent_id;
    }
}
