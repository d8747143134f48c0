/*
 * Supplies the fixed description text for the CmdAbout external command.
 */
using System;
using Autodesk.Revit.UI;

namespace DockPane2
{
    partial class CmdAbout : Autodesk.Revit.UI.IExternalCommand
    {
        const string _description = "A simple keynote manager for Revit.";
    }
}
