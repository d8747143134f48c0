using DockPane2;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using DialogResult = System.Windows.Forms.DialogResult;

namespace DockPane2
{
    partial class Cmd_DEBUG : IExternalCommand
    {
    }
}
