using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DockPane2
{
    /// <summary>
    /// The keynote tags placed in the model; a tag's key is its KEY_VALUE parameter.
    /// </summary>
    internal static class RvtNotes
    {
        internal static List<IndependentTag> GatherReferences(Document doc, string tag)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Where(t => t.get_Parameter(BuiltInParameter.KEY_VALUE) != null && t.get_Parameter(BuiltInParameter.KEY_VALUE).AsString() == tag)
                .ToList();
        }

        internal static int CountInstances(Document doc, string tag)
        {
            return GatherReferences(doc, tag).Count;
        }

        internal static void SetKeynote(Document doc, ElementId id, string tag)
        {
            App.DebugPrint("  -- SetKeynote " + id + " : " + tag);
            doc.GetElement(id).get_Parameter(BuiltInParameter.KEY_VALUE).Set(tag);
        }

        /// <summary>
        /// Renames the placed keynotes of a tag that was renamed in an edit.
        /// </summary>
        internal static void UpdateReferences(Document doc, string oldTag, string newTag)
        {
            foreach (IndependentTag keynote in GatherReferences(doc, oldTag))
            {
                keynote.get_Parameter(BuiltInParameter.KEY_VALUE).Set(newTag);
            }
        }
    }
}
