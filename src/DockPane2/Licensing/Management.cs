/*
 * Checks a stored license against an RSA public key and, when that check fails, gets a license
 * from a web licensing service, keeping the result in application settings and in a file in the
 * install directory. LicenseCheck2 drives the flow: AttemptValidation runs Assert on the stored
 * text, then posts the stored license GUID and machine GUID to the server and runs Assert again. A
 * dialog then lets the user choose a trial, activation or purchase, but only on calls after the
 * first. Each choice shows a form and posts form data, and WriteLicense turns the HTTP status and
 * body into saved settings. The static licenseInfo is shared: CollectInfo fills its identity
 * fields, a form adds user input, and a Request method then reads it, so that order has to hold.
 */
using Rhino.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.IO;
using Microsoft.Win32;
using DockPane2.Properties;
using StiKeyNotes_Webspace;

namespace DockPane2.Licensing
{
    /// <summary>
    /// All members are static, so the whole process shares one licensing state, one pending request
    /// and one firstLoad flag.
    /// </summary>
    class Management
    {
        /// <summary>
        /// Holds the data for the web call in progress; the dialog methods fill it and the Request
        /// methods read it.
        /// </summary>
        private static LicenseContent licenseInfo;

        /// <summary>
        /// Async void wrapper, so LicenseCheck2 can be started from code that does not await;
        /// callers cannot wait for it to finish.
        /// </summary>
        internal static async void LicenseCheck()
        {
            await LicenseCheck2();
        }

        /// <summary>
        /// The activation dialog opens only when the check leaves the add-in unlicensed and this is
        /// not the first run. firstLoad starts true and is cleared at the end of every run, so a
        /// first run with no license shows nothing, and a later run with no license opens the
        /// prompt.
        /// </summary>
        internal static async Task LicenseCheck2() {
            // Message preset is "Application is currently un-licensed. Please start and register Add-in to obtain a license.";
            try
            {
                // Assert rethrows LicenseExpiredException, so an expired stored license ends up in
                // the first catch below rather than the general one.
                await AttemptValidation();
                if (App.isLicensed == false && firstLoad == false)
                {               
                    await ActivationMethodSelect();
                }
            }
            catch (LicenseExpiredException e)
            {
                // Only the message field is set, with no dialog, and the settings copy of the
                // license is then emptied so the next Assert finds nothing to check.
                LicensingMessage = "Local license lease has expired. If your subscription is believed to be active, please use the 'Retrieve License' button in the Settings panel.";
                ClearLocalLicense();
            }
            catch (System.UnauthorizedAccessException e)
            {
                // Unlike the other handlers, this one leaves the stored license in place and only
                // reports the problem.
                Util.ErrorMsg("StiKeyNotes is unable to save the backup copy of a license file to the installed directory. To allow license recovery, please move the Add-in to " + App.installLocation);
            }
            catch (System.Exception e)
            {
                // Any other failure, including a network error from a request, empties the stored
                // license text, so the next run starts again from a server request.
                ClearLocalLicense();
                App.LogError(e);
                Util.ErrorMsg("StiKeyNotes Licensing error. Please restart StiKeyNotes via Add-in Panel.");
            }

            // Only the debug output depends on the outcome at this point.
            if (App.isLicensed == false)
            {
                App.DebugPrint("     (LicenseCheck) Full License check failed");
            }
            else
            {
                App.DebugPrint("     (LicenseCheck) License has been asserted.");
                App.DebugPrint("     Licensed:" + App.isLicensed.ToString() + " \tActive: " + App.isActive.ToString());
            }

            // Cleared after every run, whatever the outcome, so the dialog can appear from the
            // second call on.
            firstLoad = false;

            
        }

        /// <summary>
        /// Performs all standard validation checks against any potential stores licenses strings
        /// and/or potential license file found in the installed/current directory.
        /// </summary>
        /// <returns></returns>
        private static async Task AttemptValidation()
        {
            App.DebugPrint("     Attempting license validation");
            // A valid stored license ends validation here, with no network call.
            Assert();
            if (App.isLicensed) return;
            App.DebugPrint("     Local License Assert FAILED");

            //  New information for contacting the license server
            licenseInfo = new LicenseContent();
            // Fills the user, domain, machine GUID, product fields and the license GUID stored in
            // settings.
            CollectInfo(ref licenseInfo);
            // Both branches send the same request and differ only in the debug text on failure;
            // with an empty GUID the server gets only the machine GUID to match.
            if (licenseInfo.LicenseGUID != "")
            {
                await RequestLicenseCopy(licenseInfo.LicenseGUID, licenseInfo.MachineGUID);    //original method basic license machine lease

                // Assert again because WriteLicense only stores the server's reply and does not
                // check its signature.
                Assert();
                if (App.isLicensed) return;

                // A reply that still fails the check is emptied, so the next run starts again with
                // no license text.
                ClearLocalLicense();
                App.DebugPrint("     Web License Locate/Assert FAILED");
            }
            else
            {
                await RequestLicenseCopy(licenseInfo.LicenseGUID, licenseInfo.MachineGUID);    //recovery based on machine key

                Assert();
                if (App.isLicensed) return;
                ClearLocalLicense();
                App.DebugPrint("     Secondary Retrieval failed");
            }
        }

        /// <summary>
        /// removes license content (string) from the application settings, file
        /// </summary>
        internal static void ClearLocalLicense()
        {
            // Only the settings string is emptied, and Save is not called here; the license file
            // and LicenseGUID remain, and an empty string lets LoadExternalLicense read the file
            // again.
            Settings.Default.LICENSE = "";
        }

        /// <summary>
        /// Cancels current licensing's lease for a floating license
        /// </summary>
        /// <returns></returns>
        internal async static void CancelLeasedLicense()
        {
            // Async void: callers cannot await it, so a failure is logged here. The response is
            // never read, and local license state is left unchanged.
            App.DebugPrint(@"==== Cancel Floating License Lease - for LicenseGUID listed in settings");
            try
            {
                licenseInfo = new LicenseContent();
                CollectInfo(ref licenseInfo);

                using (HttpClient client = new HttpClient())
                {

                    // Sends the same two identifiers as RequestLicenseCopy, taken from settings
                    // and the registry by CollectInfo.
                    var values = new Dictionary<string, string>
                    {
                        {"LicenseGUID",     licenseInfo.LicenseGUID},
                        {"MachineGUID",     licenseInfo.MachineGUID}
                    };
                    var response = await client.PostAsync("https://licenses.example/activation/Cancel_Floating_Lease.ashx", new FormUrlEncodedContent(values));
                }        //using client
            }
            catch (System.Exception e)
            {
                App.LogError(e);
            }
        }


        #region ==== UI and Workflow

        private static bool firstLoad = true; //amended so if settings tab does not have license, it does not pop up the second time

        /*  license FAILURE - UI message - initialisation text is:
         *      "Application currently un-licensed. Please start and register Add-in to obtain a license."
         */
        internal static string LicensingMessage = "Application currently un-licensed. Please start and register Add-in to obtain a license.";


        internal enum RequestType
        {
            Trial,
            Subscription,
            Enterprise,
            reserved01,
            reserved02
        }
        /// <summary>
        /// Replaced on every ActivationMethodSelect call, so it refers to the most recent prompt.
        /// </summary>
        public static frmActivationPrompt activationPrompt;

        /// <summary>
        /// Prompts the user for the way to obtain a license and runs the chosen workflow
        /// </summary>
        /// <returns></returns>
        internal static async Task ActivationMethodSelect()
        {
            activationPrompt = new frmActivationPrompt();
            activationPrompt.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            activationPrompt.ShowDialog();
            // The dialog reports its outcome through the text of its Results control; anything
            // other than "OK" counts as a cancel and skips the Assert.
            if (activationPrompt.Results.Text != "OK") return;

            // Takes the name of the first checked radio button directly inside MainGrid; LINQ
            // First throws if none is checked.
            string selection = activationPrompt.MainGrid.Children.OfType<RadioButton>()
                .First(r => r.IsChecked == true).Name;

            // rbnPurchaseNetwork and any unknown name do nothing and go straight to the Assert
            // below.
            switch (selection)
            {
                case "rbnTrial":
                    await GetTrialInfo();
                    break;
                case "rbnActivateIndividual":
                    await GetActivationInfo();
                    break;
                case "rbnActivateNetwork":
                    await GetEnterpriseActivationInfo();
                    break;
                case "rbnPurchaseIndividual":
                    await GetLicensePurchase();
                    break;
                case "rbnPurchaseNetwork":
                default:
                    break;
            }

            // Assert after the workflow, because the Request methods only store the server's
            // reply.
            Assert();
        }

        private static async Task GetActivationInfo()
        {
            licenseInfo = new LicenseContent();
            CollectInfo(ref licenseInfo);

            frmActivationInfo activationInfo = new frmActivationInfo();
            activationInfo.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            activationInfo.ShowDialog();

            if (activationInfo.Results.Text == "OK")
            {
                licenseInfo.UserEmail = activationInfo.txtEmail.Text;
                // Dashes are removed before sending, so "ABCD-1234" is sent as "ABCD1234".
                licenseInfo.ActivationCode = Regex.Replace(activationInfo.txtActCode.Text, "[-]", string.Empty);
                await RequestActivationByCode();
                return;
            }

            // Cancelling this form reopens the method prompt; this back-and-forth ends once the
            // prompt itself is cancelled or a request has been sent.
            await ActivationMethodSelect();
        }

        private static async Task GetEnterpriseActivationInfo()
        {
            licenseInfo = new LicenseContent();
            CollectInfo(ref licenseInfo);

            frmEnterpriseActivationInfo enterpriseInfo = new frmEnterpriseActivationInfo();
            enterpriseInfo.txtDomainUser.Text = licenseInfo.UserDomain + "\\" + licenseInfo.UserName;
            enterpriseInfo.txtDomainUser.IsEnabled = false;
            enterpriseInfo.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            enterpriseInfo.ShowDialog();

            if (enterpriseInfo.Results.Text == "OK")
            {
                licenseInfo.ActivationCode = Regex.Replace(enterpriseInfo.txtActCode.Text, "[-]", string.Empty);
                // Tags the pending request as a floating license before it is sent.
                licenseInfo.LicenseType = LicenseType.Floating.ToString();
                await RequestEnterpriseActivation();
                return;
            }

            await ActivationMethodSelect();
        }

        private static async Task GetLicensePurchase()
        {
            licenseInfo = new LicenseContent();
            CollectInfo(ref licenseInfo);

            // Only shows the purchase form; no request, no new prompt and no license write follow
            // here.
            frmPurchaseSingle purchase = new frmPurchaseSingle { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            purchase.ShowDialog();
        }

        private static async Task GetTrialInfo()
        {
            // Fills the shared licenseInfo again, creating it only if it is still null, so the
            // machine GUID is ready to show.
            CollectInfo(ref licenseInfo);

            frmNewTrialLicense trialInfo = new frmNewTrialLicense();
            // The machine GUID is shown read-only, and this same value is sent with the trial
            // request.
            trialInfo.txtProductID.Text = licenseInfo.MachineGUID;
            trialInfo.txtProductID.IsEnabled = false;
            trialInfo.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            trialInfo.ShowDialog();

            if (trialInfo.Results.Text == "OK")
            {
                licenseInfo.UserEmail = trialInfo.txtEmail.Text;
                await RequestTrialLicense();
                return;
            }

            await ActivationMethodSelect();
        }

        #endregion

        #region ==== WEBSERVICE calls

        /// <summary>
        /// Get the license clone from the licensing server
        /// </summary>
        /// <param name="licenseGUID">License GUID through which to search records</param>
        /// <returns></returns>
        private static async Task RequestLicenseCopy(string licenseGUID, string machineGUID)
        {
            App.DebugPrint(@"==== RequestLicenceCopy - for LicenseGUID listed in settings");
            // A new HttpClient for each call, disposed once WriteLicense has handled the response.
            using (HttpClient client = new HttpClient())
            {

                var values = new Dictionary<string, string>
                {
                    {"LicenseGUID",     licenseGUID},
                    {"MachineGUID",     machineGUID}
                };
                // Network errors from PostAsync are not caught here; they reach LicenseCheck2's
                // general handler, which clears the stored license.
                var response = await client.PostAsync("https://licenses.example/activation/License_Lookup.ashx", new FormUrlEncodedContent(values));
                await WriteLicense(response);
            }        //using client
        }

        private static async Task RequestTrialLicense()
        {
            App.DebugPrint(@"==== RequestTrialLicense - User entered email: " + licenseInfo.UserEmail);

            licenseInfo.LicenseType = LicenseType.Trial.ToString();

            // An incomplete application returns without contacting the server, so there is no new
            // license for the next Assert.
            if (!licenseInfo.IsCompleteApplication)
            {
                App.DebugPrint("License file is incomplete. Cannot request new trial license without complete info.");
                return;
            }

            using (HttpClient client = new HttpClient())
            {
                var values = new Dictionary<string, string>
                {
                    {"LicenseType",     licenseInfo.LicenseType},
                    {"UserEmail",       licenseInfo.UserEmail},
                    {"ActivationCode",  licenseInfo.ActivationCode},
                    {"EnterpriseName",  licenseInfo.EnterpriseName},
                    {"UserName",        licenseInfo.UserName},
                    {"UserDomain",      licenseInfo.UserDomain},
                    {"MachineGUID",     licenseInfo.MachineGUID},
                    {"ProductVersion",  licenseInfo.ProductVersion},
                    {"CustomerGUID",    licenseInfo.CustomerGUID},
                    {"ProductID",       licenseInfo.ProductID},
                };
                var response = await client.PostAsync("https://licenses.example/activation/LicenseRequest_Trial.ashx", new FormUrlEncodedContent(values));

                await WriteLicense(response);

            }
            return;
        }

        private static async Task RequestActivationByCode()
        {
            App.DebugPrint(@"==== RequestReActivation - User entered activation code");

            using (HttpClient client = new HttpClient())
            {
                // Unlike the trial and enterprise requests, this form sends no CustomerGUID,
                // ProductID or LicenseType.
                var values = new Dictionary<string, string>
                {
                    {"LicenseGUID",     licenseInfo.LicenseGUID},
                    {"UserEmail",       licenseInfo.UserEmail},
                    {"ActivationCode",  licenseInfo.ActivationCode},
                    {"EnterpriseName",  licenseInfo.EnterpriseName},
                    {"UserName",        licenseInfo.UserName},
                    {"UserDomain",      licenseInfo.UserDomain},
                    {"MachineGUID",     licenseInfo.MachineGUID},
                    {"ProductVersion",  licenseInfo.ProductVersion}
                };
                var response = await client.PostAsync("https://licenses.example/activation/License_Activate.ashx", new FormUrlEncodedContent(values));

                await WriteLicense(response);
            }        //using client
            return;
        }

        private static async Task RequestEnterpriseActivation()
        {
            App.DebugPrint(@"==== RequestEnterpriseActivation - User entered enterprise activation code");

            using (HttpClient client = new HttpClient())
            {
                var values = new Dictionary<string, string>
                {
                    {"LicenseGUID",     licenseInfo.LicenseGUID},
                    {"UserEmail",       licenseInfo.UserEmail},
                    {"ActivationCode",  licenseInfo.ActivationCode},
                    {"EnterpriseName",  licenseInfo.EnterpriseName},
                    {"UserName",        licenseInfo.UserName},
                    {"UserDomain",      licenseInfo.UserDomain},
                    {"MachineGUID",     licenseInfo.MachineGUID},
                    {"ProductVersion",  licenseInfo.ProductVersion},    
                    {"CustomerGUID",    licenseInfo.CustomerGUID},
                    {"ProductID",       licenseInfo.ProductID},
                };
                // The reply goes through the same WriteLicense status handling as every other
                // request.
                var response = await client.PostAsync("https://licenses.example/activation/License_Activate_Enterprise.ashx", new FormUrlEncodedContent(values));

                await WriteLicense(response);
            }        //using client
            return;
        }

        /// <summary>
        /// Under general scenarios, response can/should come back to Succes, Fail, or in CODE 202 license overwrite situation: new license
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private static async Task WriteLicense(HttpResponseMessage response)
        {
            // Created before the switch because the expiry messages after it read the same
            // document.
            XmlDocument xDoc = new XmlDocument();

            App.DebugPrint(@"==== WriteLicense - save response to local file");
            var stringResponse = await response.Content.ReadAsStringAsync();

            App.DebugPrint("     response: \n" + stringResponse);

            // The outcome comes from the status code: 200 means failure with a text message, 202
            // and 302 carry license XML, and any other code is ignored.
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK: // 200 - FAIL codes of various nature
                    // Only bodies of 3 to 299 characters are shown to the user; a 40-character
                    // error text appears in a dialog, while an empty or very long body is only
                    // logged above.
                    if (stringResponse.Length < 300 && stringResponse.Length > 2)
                    {
                        Util.ErrorMsg(stringResponse);
                    }
                    return;

                case HttpStatusCode.Accepted: // 202  - NEW - Sucessful license transaction (new trial, activation, or new license)
                case HttpStatusCode.Found: // 302 - CURRENT - Already activated license - licensed user asking for current licen
                                           //try attempt to load license into xml
                    try
                    {
                        xDoc.LoadXml(stringResponse);
                    }
                    catch (Exception e)
                    {
                        App.LogError(e);
                        App.DebugPrint(@"conversion of response to XML failed.");
                    }

                    // updated LicenseGUID
                    Settings.Default.LicenseGUID = (xDoc.DocumentElement.Attributes["id"]).Value.ToString();
                    //now set local expiration date as the greater of the license expiration or extened date (offlines...)
                    var expiration = DateTime.Parse(xDoc.DocumentElement.Attributes["LicenseExpiration"].Value.ToString())
                        > DateTime.Parse(xDoc.DocumentElement.Attributes["LicenseExtend"].Value.ToString()) ?
                        DateTime.Parse(xDoc.DocumentElement.Attributes["LicenseExpiration"].Value.ToString()) :
                        DateTime.Parse(xDoc.DocumentElement.Attributes["LicenseExtend"].Value.ToString());
                    // Keeps the later of LicenseExpiration and LicenseExtend, so an expiration 10
                    // days out and an extension 20 days out store the 20-day date.
                    Settings.Default.LicenseExpiration = expiration;

                    App.DebugPrint("\n     expiration: " + Settings.Default.LicenseExpiration.ToString());
                    App.DebugPrint("\n     License Request Accepted. Saving License to local directory:");

                    // save license contents to settings, and file
                    Settings.Default.LICENSE = stringResponse;
                    try
                    {
                        // The file name is appended with no separator, so installLocation must end
                        // with one; Assert builds the same path.
                        string licenseFilePath = App.installLocation + "SN_license.xml";
                        App.DebugPrint(licenseFilePath);
                        File.WriteAllText(licenseFilePath, stringResponse);
                    }
                    catch (Exception e)
                    {
                        App.DebugPrint(@"     Error saving local license file");
                        App.LogError(e);
                    }

                    // One Save writes the GUID, the expiration and the license text together; the
                    // 200 and other branches return before it and leave the settings unchanged.
                    Settings.Default.Save();
                    break;

                // 204 and every other status return without touching settings or showing a
                // message.
                case HttpStatusCode.NoContent: //204 - content empty headers present. Invalid Code. Throw validation error
                default:
                    App.DebugPrint("     Invalid HTTP response");
                    return;

            }  // switch


            //if within license epxration
            if (Settings.Default.LicenseExpiration < DateTime.Now)   // expired License response...
            {
                // Reached only on 202 or 302, and the expired license has already been stored
                // above; only the trial and floating types get a message.
                if (xDoc.DocumentElement.Attributes["type"].Value.ToString() == LicenseType.Trial.ToString())
                {
                    Util.ErrorMsg("StiKeyNotes Trial License has expired. Please purchase a license at this time to continue using StiKeyNotes.");
                }
                if (xDoc.DocumentElement.Attributes["type"].Value.ToString() == LicenseType.Floating.ToString())
                {
                    Util.ErrorMsg("Your enterprise subscription has expired. Please have your account representative reach out to StiKeyNotes Help.");
                }
            }


        }

        #endregion

        #region ==== Licensing SUPPORT functions


        /// <summary>
        /// Fills the identity and product fields that the requests send; a null argument is
        /// replaced with a new object, which is why it takes ref.
        /// </summary>
        private static void CollectInfo(ref LicenseContent license)
        {
            if (license == null) license = new LicenseContent("unkown email");

            license.UserName = Environment.UserName;
            license.UserDomain = Environment.UserDomainName;
            license.MachineGUID = GetMachineGuid();

            license.ProductID = App.RevitVersionName;
            license.ProductVersion = App.SNDB_version;
            try
            {
                // If reading the setting fails, the GUID is empty, and AttemptValidation treats
                // that as having no known license.
                license.LicenseGUID = Settings.Default.LicenseGUID;
            }
            catch (Exception e) //try
            {
                license.LicenseGUID = "";
            } //catch
            try
            {
                license.LicenseExpiration = DateTime.MinValue.ToUniversalTime().ToString("u");
            }
            catch (Exception e) //try
            {
                license.LicenseExpiration = Settings.Default.LicenseExpiration.ToUniversalTime().ToString("u");
            } //catch


        }

        internal static void LoadExternalLicense(string licensePath)
        {
            // User could have placed/removed license file directly in directory
            // Only load the external license if there is not a text-based license currently in the settings.
            if (File.Exists(licensePath) && Settings.Default.LICENSE == "")
            {
                try
                {
                    // Only the text is copied; nothing is checked until Assert runs.
                    Settings.Default.LICENSE = File.ReadAllText(licensePath);
                }
                catch (Exception e)
                {
                    // Any read failure leaves LICENSE empty, so Assert later treats the add-in as
                    // unlicensed.
                    Util.ErrorMsg("Unable to parse license file. External load failed.");
                }
            }
        }

        #endregion

        #region ==== Licensing VALIDATION

        /// <summary>
        /// Checks the stored license against the embedded public key. On success it saves settings,
        /// hands the validator to App and calls ActivateLicense; on an empty stored string it
        /// changes nothing.
        /// </summary>
        private static void Assert()
        {
            App.DebugPrint(@"==== Assert License");

            // RSA public key in .NET XML form; only signature checks use it, so it must pair with
            // the private key that signed the license.
            const string publicKey = "<RSAKeyValue><Modulus>3e1SsRvx8CDrBERqg5w/SkkwsCAqqPUj1dzuf8WVEV5c+sUqsxSgn8ukDILMlN13ZmxFsuNpq7tP5irLmiHL9pjhZlmZCEE4tDA/mcSx1aCZNy98/ky6wD4Uoy2h3k6lUsLHGpos+UQmm4auX6X4sIdlVGTZY766vyUAYXSKch2U3eb42hKbeeQw8s1beJi4zCb17wFM0rK86yvip/j30s4xkWsg8ShCfHlqhbWAJBeszyQvy/IK0BrHNyvyu0lYI2WV+dxp/EJ4ONB7OgTWJIS1JQ2WVzUAnH2Q4YFq8lEGFtMyK013RGgjHFcHHNf+4o25shqA8OdM+W1MuZq0aQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            // An empty stored string returns without any check, which callers read as unlicensed.
            if (Settings.Default.LICENSE.Length == 0)
            {
                App.DebugPrint("     In-app stored License File not found");
                return;
            }

            // The validator points at the license file in the install directory, the same path
            // WriteLicense writes to.
            var ValidateLicense = new LicenseValidator(publicKey, App.installLocation + @"SN_license.xml");
            // Detects a clock that has been set back: if the last stamp is later than the current
            // clock, the license file is removed and nothing is activated.
            if (Settings.Default.LastAuthDateTime > DateTime.Now)
            {
                App.DebugPrint("     Time is moving backwards. Removing license file from this computer");
                ValidateLicense.RemoveExistingLicense();        // remove license file from computer
                return;
            }
            // Stamped before the check, but written to disk only by the Save that follows a
            // successful check.
            Settings.Default.LastAuthDateTime = DateTime.Now;

            try
            {
                ValidateLicense.AssertValidLicense();
                App.DebugPrint("     License file validated");

                Settings.Default.Save();

                // App keeps the validator, and ActivateLicense runs only when AssertValidLicense
                // returned without throwing.
                App.myLicense = ValidateLicense;
                App.ActivateLicense();
            }
            catch (Rhino.Licensing.LicenseExpiredException e)
            {
                App.DebugPrint("     License file Expired");
                ValidateLicense.RemoveExistingLicense();
                // Rethrown so LicenseCheck2 can set the expiry message and empty the settings
                // copy.
                throw;
            }
            catch (System.Exception e)
            {
                // Other validation errors do not reach the caller: the file is removed and
                // App.isLicensed is not set.
                App.DebugPrint("     License file invalid. Removing License from this machine.");
                ValidateLicense.RemoveExistingLicense();
                return;
            }
        }

        #endregion

        #region ==== HELPER FUNCTIONS


        /// <summary>
        /// Built from http://social.msdn.microsoft.com/Forums/exchange/en-US/c11f690b-adb6-4cd3-bb3e-461bf46bbbdf/retrieving-the-pc-machine-guid-from-c?forum=csharpgeneral
        /// </summary>
        /// <returns></returns>
        internal static string GetMachineGuid()
        {
            string location = @"SOFTWARE\Microsoft\Cryptography";
            string name = "MachineGuid";

            // Opens the 64-bit registry view, so a 32-bit process reads the same MachineGuid as a
            // 64-bit one.
            using (RegistryKey localMachineX64View = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey key = localMachineX64View.OpenSubKey(location))
                {
                    if (key == null)
                    {
                        // A missing key or value throws; CollectInfo does not catch this, so the
                        // request fails before any network call.
                        throw new KeyNotFoundException(string.Format("Key Not Found: {0}", location));
                    }

                    object machineGuid = key.GetValue(name);
                    if (machineGuid == null)
                    {
                        throw new IndexOutOfRangeException(string.Format("Index Not Found: {0}", name));
                    }

                    // convert guid to base 64 and group it into upper-case blocks
                    var base64 = Convert.ToBase64String(new Guid(machineGuid.ToString()).ToByteArray());
                    // Base64 of the 16 GUID bytes is 24 characters ending in "=="; taking the
                    // first 22, upper-cased and grouped 4-4-4-4-6, drops that padding and gives a
                    // 26-character id with dashes.
                    base64 = base64.ToUpper().Substring(0, 4) + "-" + base64.ToUpper().Substring(4, 4) + "-"
                        + base64.ToUpper().Substring(8, 4) + "-" + base64.ToUpper().Substring(12, 4) + "-"
                        + base64.ToUpper().Substring(16, 6);

                    return (base64);
                }
            }
        }

        #endregion

    }

    public partial class pgTestWindow : System.Windows.Controls.Page
    {
        /// <summary>
        /// InitializeComponent loads the page's XAML-defined content.
        /// </summary>
        internal pgTestWindow()
        {
            this.InitializeComponent();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
