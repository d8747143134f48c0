using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace DockPane2
{
    /// <summary>
    /// Update check: the feed (setting UpdateFeedUrl) holds the newest version number. Nothing is
    /// installed here.
    /// </summary>
    internal static class VersionControl
    {
        /// <summary>
        /// Reads the newest version into App.availableVersion and returns the message for the user;
        /// with notify the user is told when a newer version exists.
        /// </summary>
        internal static async Task<string> CheckForUpdates(bool notify = false, bool fromMenu = false)
        {
            App.DebugPrint("==== CheckForUpdates" + (fromMenu ? " (from menu)" : ""));
            string message;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string feed = await client.GetStringAsync(Properties.Settings.Default.UpdateFeedUrl);
                    App.availableVersion = Version.Parse(feed.Trim()).ToString();
                }
            }
            catch (Exception e)
            {
                App.LogError(e);
                return "Unable to check for updates: " + e.Message;
            }

            string paneTitle = BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle);
            if (Version.Parse(App.availableVersion) > Version.Parse(App.SNDB_version))
            {
                message = paneTitle + " v" + App.availableVersion + " is available (installed: v" + App.SNDB_version + ").";
                if (notify) { Util.InfoMsg(message); }
            }
            else
            {
                message = paneTitle + " v" + App.SNDB_version + " is the newest version.";
            }
            App.DebugPrint("     " + message);
            return message;
        }
    }
}
