/*
 * Brings a model under the keynote database or reconnects it to one already stored. Execute clears
 * any earlier decline and calls go. go guards against re-entry through Start, Stop and the shared
 * isRunning and currentDoc fields, and may await a license check. It then either builds a fresh
 * database and turns the user's dialog choice into a Register or Import action, or queues a
 * Retrieve. Each action is passed on through App.currentAction and App.Event.Raise rather than run
 * here.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace DockPane2
{
    using Resources = DockPane2.Properties.Resources;

    [Transaction(TransactionMode.Manual)]
    class CmdInitialize : IExternalCommand
    {
        /// <summary>
        /// Set by Start and cleared by Stop; because go is async void, it stays true across the
        /// awaited license check, so a second go during that wait is cancelled.
        /// </summary>
        private static bool isRunning = false;
        /// <summary>
        /// The model go is working on; GenerateNewSNDB and the rest of go read it here, and Stop
        /// clears it.
        /// </summary>
        private static Document currentDoc;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            App.DebugPrint("==== INITIALIZE.EXECUTE");
            Document doc = commandData.Application.ActiveUIDocument.Document;
            // Runs first so that invoking the command by hand drops an earlier decline for this
            // model title before go reads that list.
            UpdateSetting_exclude(doc);

            if (Util.isDatabaseRegistered(doc))
            {
                // The model is registered here, so the prompt flag is false and go takes its
                // retrieve path.
                go(doc, !Util.isDatabaseRegistered(doc));
                if (null != App.sndb)
                {
                    CmdPaneVisibility.Show(false);
                }
                Util.InfoMsg("Model file already initialized. Revit Keynotes synchronized with keynote database");
            }
            else
            {
                go(doc, !Util.isDatabaseRegistered(doc));
                // go may still be awaiting the license check here, so the model itself, not
                // App.sndb, tells whether it can be initialized.
                if (isValidDoc(doc))
                {
                    CmdPaneVisibility.Show(false);
                }
                else
                {
                    Util.InfoMsg(BuildOptionStrings.getString(BuildOptionStrings.StringName.Err_NotSaved));
                    return Result.Cancelled;
                }

                // At most one of these messages is shown, in this order; when none applies, for
                // example licensed with the setting off but App.isRestricted still true, no
                // success message appears.
                if (!App.isLicensed)
                {
                    Util.InfoMsg2("Success!", BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle) + " interface initialized for " + doc.Title + ".\nActive License was not located - application running in restricted mode. Advanced features such as Model-Linked database and revision history are not active.", true);
                }
                else if (Properties.Settings.Default.RestrictedMode)
                {
                    Util.InfoMsg2("Success!", BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle) + " interface initialized for " + doc.Title + ".\nApplication operating in restricted mode. Advanced features such as Model-Linked database and revision history are not active.\nEnter Add-in Settings to uncheck Restricted Mode.", true);
                }
                else if (!App.isRestricted)
                {
                    Util.InfoMsg2("Success!", BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle) + " database has been initialized for " + doc.Title + ".\nSync/Save to store changes to your model.", true);
                }
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Returns Cancelled while another initialization runs and Failed for an unsaved or family
        /// model; on both paths isRunning stays false-or-unchanged, so only the Succeeded path
        /// needs the matching Stop.
        /// </summary>
        private static Result Start(Document doc)
        {
            if (isRunning)
            {
                App.DebugPrint("     *** Initialize already running ***"); return Result.Cancelled;
            }

            currentDoc = doc;
            if (!isValidDoc(currentDoc))
            {
                return Autodesk.Revit.UI.Result.Failed;
            }

            App.DebugPrint("     *** Initialize Started ***");
            isRunning = true;

            return Result.Succeeded;
        }

        private static Result Stop()
        {
            isRunning = false;
            currentDoc = null;
            return Result.Succeeded;
        }

        private static SNDB GenerateNewSNDB()
        {
            // The template keynote path is taken only when the override setting is on and that
            // file exists; otherwise noteFilePath is not touched here.
            SNDB fresh = new SNDB(currentDoc.ToString());
            if (Properties.Settings.Default.TXT_SaveLocOverride && System.IO.File.Exists(Properties.Settings.Default.TXT_SaveLoc))
            {
                fresh.settings.noteFilePath = Properties.Settings.Default.TXT_SaveLoc;
            }
            return fresh;
        }

        /// <summary>
        /// async void: the caller resumes at the first await, so Execute may continue before the
        /// database exists, and exceptions after that point do not reach Execute.
        /// </summary>
        internal static async void go(Document doc, bool PromptForInit)
        {
            App.DebugPrint("==== INITIALIZE.GO");
            // Returning here skips Stop, matching Start, which did not set isRunning on these
            // paths.
            if (Start(doc) != Result.Succeeded) { return; }

            // The license check runs only when no license is held, restricted mode is off and the
            // license has not been surrendered.
            if (!App.isLicensed && !Properties.Settings.Default.RestrictedMode && !Properties.Settings.Default.LicenseSurrendered)
            {
                await Licensing.Management.LicenseCheck2();
            }

            // Registration is read again after the await, so the branch follows the model's state
            // at that moment.
            if (!Util.isDatabaseRegistered(currentDoc))
            {
                App.DebugPrint("     (Initialize) Requesting Initialization :" + PromptForInit);
                // App.sndb is replaced before the user answers, so even a decline leaves this new
                // empty database in place.
                App.sndb = GenerateNewSNDB();               // set up empty keynote database

                Util.setCurrentUser();                      // populate App.currentUser
                TaskDialogResult response;
                if (PromptForInit)
                {
                    response = GetUserInitCommand(currentDoc);              // get response
                }
                else
                {
                    // Without a prompt the model is handled exactly as if the user picked Keep
                    // model as-is.
                    response = TaskDialogResult.CommandLink4;
                }
                ProcessResponse(currentDoc, response);
            }
            else
            {
                App.DebugPrint("     (Initialize) Retrieving Found Database");
                // The model gets a database of its own until Retrieve reads the stored one; in
                // restricted mode Retrieve keeps it and its Import step fills it from the keynote
                // table.
                App.sndb = new SNDB(currentDoc.ToString());
                App.Activate();
                App.currentAction.cmdType = CommandType.Retrieve;
                App.Event.Raise();
            }

            // Shows the pane only when one of the paths above left the application active.
            if (App.isActive) { CmdPaneVisibility.Show(true); }
            App.DebugPrint("     Init Complete.");
            // Clears isRunning and currentDoc so the next go can start.
            Stop();
        }

        /// <summary>
        /// Check file, return true if active/valid 
        /// </summary>
        /// <param name="doc">revit file</param>
        internal static bool isValidDoc(Document doc)
        {
            // check for un-saved file (and filler revit name)
            if (doc.PathName.Length == 0)
            {
                App.DebugPrint("     Cannot initialize un-saved document.");
                App.Deactivate();
                return false;
            }

            // check for family file
            string[] nameSplit = doc.Title.Split(new char[] { '.' });
            // The last dot-separated piece of the title is compared case-insensitively, e.g.
            // "Office.rfa" splits into Office and rfa and is rejected; a title with no dot is
            // compared whole.
            if (nameSplit[nameSplit.Length - 1].ToUpper() == "RFA")
            {
                App.DebugPrint("     Family File, do not continue");
                App.Deactivate();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Open, edit and save keynote data
        /// </summary>
        /// <param name="doc">Revit file</param>
        /// <param name="response">Result entry from initialization dialog</param>
        private static void ProcessResponse(Document doc, TaskDialogResult response)
        {
            // Failures are logged and not rethrown, so go goes on to Stop either way.
            try
            {
                bool actFlag = false;

                // Links 1 and 2 queue a Register action marked active and link 3 the same action
                // marked inactive; link 4 and any other result, such as closing the dialog, record
                // a decline for this title and queue an Import.
                switch (response)
                {
                    case TaskDialogResult.CommandLink1:
                        actFlag = true;
                        UpdateSetting_exclude(doc);
                        App.currentAction.cmdType = CommandType.Register;
                        break;
                    case TaskDialogResult.CommandLink2:
                        actFlag = true;
                        UpdateSetting_exclude(doc);
                        App.currentAction.cmdType = CommandType.Register;
                        break;
                    case TaskDialogResult.CommandLink3:
                        actFlag = false;
                        UpdateSetting_exclude(doc);
                        App.currentAction.cmdType = CommandType.Register;
                        break;
                    case TaskDialogResult.CommandLink4:
                    default:
                        actFlag = false;
                        App.DebugPrint("     Decline Initialization: " + doc.Title);
                        App.UserDeclinedInit.Add(doc.Title);
                        App.currentAction.cmdType = CommandType.Import;
                        break;
                }

                // Activation happens for every choice, declines included; the queued action then
                // reads cmdType and the new cmdData, whose _active flag carries actFlag.
                App.Activate();
                App.currentAction.cmdData = new noteData(new editData("", "", "", ""));
                App.currentAction.cmdData._active = actFlag;
                App.Event.Raise();
            }
            catch (Exception e)
            {
                App.LogError(e);
                App.DebugPrint("     Error processing initialization request.");
            }
        }

        /// <summary>
        /// Produce dialog prompting user to decide on initilization
        /// </summary>
        /// <param name="doc">Revit file</param>
        private static TaskDialogResult GetUserInitCommand(Document doc)
        {
            // Offers one initialize link, picked by what the model already has, plus the
            // keep-as-is link, and returns the ID of the link clicked.
            TaskDialog mainDialog = new TaskDialog(BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle) + " not initialized for current model");
            mainDialog.MainInstruction = BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle) + " database has not been initialized for this Revit Model file.";

            //option 1
            if (Util.GetKeynoteTablePath(doc) != "")
            {
                mainDialog.AddCommandLink(
                    TaskDialogCommandLinkId.CommandLink1,
                    "Initialize " + BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle),
                    "A local Keynote file was found. "
                    + "\nAll notes within this file will be migrated into the keynote pane (all placed notes will remain and be integrated into " + BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle) + ").");
            }
            //option 2
            else if (KeynoteTable.GetKeynoteTable(doc).GetKeyBasedTreeEntries() != null)
            {
                mainDialog.AddCommandLink(
                    TaskDialogCommandLinkId.CommandLink2,
                    "Initialize " + BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle),
                    "No external keynote .txt file was found. "
                    + "\nCurrently utilized keynotes will be imported into the model keynote database.");
            }
            //option 3
            else
            {
                // Used when there is neither a keynote file path nor table entries; the template
                // line is added under the same override-and-exists test that GenerateNewSNDB uses.
                string preferredPath = "Initialize database within model & create new external keynote file:"
                    + "\n'" + Util.PreferredTxtPath(doc) + "'";
                if (Properties.Settings.Default.TXT_SaveLocOverride && System.IO.File.Exists(Properties.Settings.Default.TXT_SaveLoc))
                {
                    preferredPath += "\n\nKeynote TEMPLATE will be IMPORTED from selected template file: " + Properties.Settings.Default.TXT_SaveLoc + "\n(per Application Add-in Settings)";
                }

                mainDialog.AddCommandLink(
                    TaskDialogCommandLinkId.CommandLink3,
                    "Initialize " + BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle),
                    preferredPath);
            }

            //option 4
            mainDialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink4,
                "Keep model as-is",
                 "Do not initialize " + BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle) + " Database.\nNo changes will be made to the model file. Advanced features will be unavailable (change history, instance reporting, etc.)."
                );

            mainDialog.FooterText = "This dialog may be turned off in the Application Add-in Settings -> 'Prompt for initialization'.";
            return mainDialog.Show();
        }

        internal static void InitializeLocalDB(Document doc, bool import)
        {
            App.DebugPrint("==== Initialize application datastorage");

            // Records the initialization time as a timestamp string on the current App.sndb.
            App.sndb.settings.initializeDate = Util.GetTimestamp(DateTime.Now).ToString();
        }

        /// <summary>
        /// Removes the model title from the declined list if it is there, then saves the
        /// application settings; a null list is treated as empty.
        /// </summary>
        private static void UpdateSetting_exclude(Document doc)
        {
            if (null != App.UserDeclinedInit && App.UserDeclinedInit.Contains(doc.Title))
            {
                App.UserDeclinedInit.Remove(doc.Title);
                Properties.Settings.Default.Save();
            }
        }
    }
}
