using System;

using System.Collections.Generic;

using System.ComponentModel;

using System.Diagnostics;

using System.IO;

using System.Reflection;

using System.Runtime.InteropServices;

using System.Text;

using System.Threading.Tasks;

using System.Windows;

using System.Windows.Input;

using System.Windows.Media;

using Microsoft.Win32;



// QuavoNia Word Add-In — pre-install check and install/uninstall helper window.



namespace RenlaBex

{

    public partial class MainWindow : Window

    {

        // Where the status link sends the user.

        internal const string WebsiteHelpAddress = "https://help.example/addin/#word";



        // While a long job is running, the status line stays on screen at least this

        // long, so the user can always see what just happened.

        private const int MinimumStatusMilliseconds = 750;



        private const string StoreRemovalText =

            "Before installing, remove any copy of the Add-In that came from the Microsoft Store:\n\n" +

            "1. In Word, on the Home tab, click Add-ins, then More Add-ins. (Clicking QuavoNia itself only opens it.)\n" +

            "2. Click My Add-ins at the top left.\n" +

            "3. Rest the mouse on QuavoNia, click the \"...\" that appears, and choose Remove.\n\n" +

            "Then close Word.";



        private const string InstallWarningText =

            "Word will be closed, please save any open documents first. " +

            "Then the add-in will be installed.";



        private const string UninstallWarningText =

            "• Word will be closed. Save any open documents first.\n" +

            "• Any add-ins installed by this app will be removed.\n" +

            "• Any versions installed through the Store will not be affected.";



        // Set while Install or Uninstall is running, so that closing the window can wait

        // rather than leave half the work done.

        private bool taskIsRunning;

        private bool closeWasRequested;



        private const string AddInId = "<your-add-in-id>";



        private const string DeveloperKeyPath = @"Software\Microsoft\Office\16.0\WEF\Developer";



        private const string PolicyKeyPath = @"Software\Policies\Microsoft\Office\16.0\WEF\TrustedCatalogs";



        private const string ClickToRunKeyPath = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";



        private const string WebView2ClientKeyName = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";



        private const long MinimumFreeBytes = 10L * 1024 * 1024;



        // Set by the "Check system" check. Install only switches on after this is set.

        private bool systemCheckPassed;



        // Where the check report was saved, shown if the user asks for the full report.

        private string reportFilePath;



        // Counts the "it cannot be done" lines, so we can tell pass from fail at the end.

        private int failCount;



        private List<string> reportLines = new List<string>();



        // The lines of the current Install or Uninstall, shown afterwards and saved to a file.

        private List<string> taskLogLines = new List<string>();



        // ==================================================================

        // Manifest file names.

        // ==================================================================



        private const string BuiltInManifestName = "manifest.prod.xml";





        // The add-ins our apps registered in that location. Worked out once when the window

        // opens, so the Uninstall button can switch on at once if our add-in is present.

        private List<OurRegistration> ourRegistrations = new List<OurRegistration>();



        public MainWindow()

        {

            InitializeComponent();

            // Read once here on the window's thread. Every job reads it again before relying on
            // it.
            this.ourRegistrations = FindOurRegistrations();
            UninstallButton.IsEnabled = (this.ourRegistrations.Count > 0);

        }



        // ------------------------------------------------------------------

        // "Check system".

        // ------------------------------------------------------------------



        private async void CheckSystemButton_Click(object sender, RoutedEventArgs e)
        {
            SetLight("LedYellowColor");
            StatusSentence.Text = "Checking system…";
            CheckSystemButton.IsEnabled = false;
            InstallButton.IsEnabled = false;
            UninstallButton.IsEnabled = false;

            // The delay starts before the checks, so the two run together and the user waits for
            // whichever is longer, not both. Checks taking 200 ms still show for 750 ms; checks
            // taking 2 s add nothing.
            Task minimumShowTime = Task.Delay(MinimumStatusMilliseconds);
            // RunSystemChecks runs on a pool thread, so it and everything it calls must touch only
            // fields, never controls. Controls are updated only after the await, back on the
            // window's thread.
            await Task.Run(() => RunSystemChecks());
            await minimumShowTime;

            CheckSystemButton.IsEnabled = true;

            if (systemCheckPassed)
            {
                SetLight("LedGreenColor");
                StatusSentence.Text = "System ready - add-in can be installed";
                InstallButton.IsEnabled = true;
                // CheckOurRegistrations refreshed this list during the checks, so Uninstall
                // follows what is in the registry now.
                UninstallButton.IsEnabled = (ourRegistrations.Count > 0);
            }
            else
            {
                SetLight("LedRedColor");
                StatusSentence.Text = "Cannot install - see User Guide";
            }

            // One popup: the summary, the full report, and OK.
            string popupTitle;
            string popupWarning;
            if (systemCheckPassed)
            {
                popupTitle = "Check System - OK";
                popupWarning = "Your computer is ready - the add-in can be installed.";
            }
            else
            {
                popupTitle = "Check System - Problem Found";
                popupWarning = "Problems must be fixed before installing the add-in.";
            }

            string checkReport = string.Join(Environment.NewLine, reportLines);
            PopupWindow.Ask(this, popupTitle, popupWarning, new string[] { "OK" }, checkReport, true, false);
        }



        // ------------------------------------------------------------------
        // Install.
        // ------------------------------------------------------------------

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // 1. Store removal note.
            string storeAnswer = PopupWindow.Ask(
                this,
                "Remove Microsoft Store Version",
                StoreRemovalText,
                new string[] { "Cancel", "Continue" },
                null,
                true,
                true);

            // Any answer other than Continue cancels without changing anything.
            if (storeAnswer != "Continue")
            {
                return;
            }

            // 2. Install warning.
            string installAnswer = PopupWindow.Ask(
                this,
                "Install the QuavoNia Add-in for Word",
                InstallWarningText,
                new string[] { "Cancel", "Continue" },
                null,
                false,
                true);

            if (installAnswer != "Continue")
            {
                return;
            }

            StartTask("Installing…");

            Task minimumShowTime = Task.Delay(MinimumStatusMilliseconds);
            bool installed = await RunInstall();

            await minimumShowTime;

            // Refreshed whether the install worked or not, so Uninstall follows what is actually
            // registered.
            this.ourRegistrations = FindOurRegistrations();

            CheckSystemButton.IsEnabled = true;
            InstallButton.IsEnabled = true;

            string taskLog = string.Join(Environment.NewLine, this.taskLogLines);
            if (installed)
            {
                SetLight("LedGreenColor");
                StatusSentence.Text = "Add-in installed OK";
                UninstallButton.IsEnabled = true;

                PopupWindow.Ask(
                    this,
                    "Installed OK",
                    "The QuavoNia add-in for Word was installed.",
                    new string[] { "OK" },
                    taskLog,
                    true,
                    false);
            }
            else
            {
                SetLight("LedRedColor");
                StatusSentence.Text = "Install error - contact support.";

                UninstallButton.IsEnabled = (this.ourRegistrations.Count > 0);

                PopupWindow.Ask(
                    this,
                    "Install Failed",
                    "The add-in was not installed.",
                    new string[] { "OK" },
                    taskLog,
                    true,
                    false);
            }

            // Comes after the result popup, so a close asked for during the job happens only after
            // the user has seen the outcome. taskIsRunning is still true while the popup is open,
            // so the X is deferred then too.
            EndTask();
        }



        private async void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Read again, since the registry may have changed since the window opened or the last
            // job.
            this.ourRegistrations = FindOurRegistrations();

            if (this.ourRegistrations.Count == 0)
            {
                // Nothing of ours to remove - say so rather than doing nothing.
                PopupWindow.Ask(
                    this,
                    "Nothing to Uninstall",
                    "The Add-In installed by the helper app is no longer there.",
                    new string[] { "OK" },
                    null,
                    false,
                    false);

                UninstallButton.IsEnabled = false;
                return;
            }

            // Uninstall warning.
            string uninstallAnswer = PopupWindow.Ask(
                this,
                "Uninstall the QuavoNia Add-in for Word",
                UninstallWarningText,
                new string[] { "Cancel", "Continue" },
                null,
                false,
                true);

            if (uninstallAnswer != "Continue")
            {
                return;
            }

            StartTask("Uninstalling…");

            Task minimumShowTime = Task.Delay(MinimumStatusMilliseconds);
            bool removed = await RunUninstall();

            await minimumShowTime;

            this.ourRegistrations = FindOurRegistrations();

            CheckSystemButton.IsEnabled = true;
            InstallButton.IsEnabled = true;

            string taskLog = string.Join(Environment.NewLine, this.taskLogLines);
            if (removed)
            {
                SetLight("LedGreenColor");
                StatusSentence.Text = "Add-in removed OK";
                UninstallButton.IsEnabled = false;

                PopupWindow.Ask(
                    this,
                    "Uninstalled OK",
                    "The QuavoNia add-in for Word was removed.",
                    new string[] { "OK" },
                    taskLog,
                    true,
                    false);
            }
            else
            {
                SetLight("LedRedColor");
                StatusSentence.Text = "Uninstall error - contact support.";
                UninstallButton.IsEnabled = (this.ourRegistrations.Count > 0);

                PopupWindow.Ask(
                    this,
                    "Uninstall Failed",
                    "The QuavoNia add-in for Word was not removed.",
                    new string[] { "OK" },
                    taskLog,
                    true,
                    false);
            }

            EndTask();
        }

        // Put the window into its "a job is running" state, and ask for any close
        // (the window's X) to wait until the job is over.
        private void StartTask(string workingSentence)
        {
            this.taskIsRunning = true;
            SetLight("LedYellowColor");
            StatusSentence.Text = workingSentence;
            CheckSystemButton.IsEnabled = false;
            InstallButton.IsEnabled = false;
            UninstallButton.IsEnabled = false;
        }

        private void EndTask()
        {
            this.taskIsRunning = false;
            if (this.closeWasRequested)
            {
                PopupWindow.ShowGoodbye(this, "The helper app is closing, as requested.");
                // OnClosing runs again here, now with taskIsRunning false, so the close goes
                // through.
                Close();
            }
        }

        // Closing the window while a job is running is delayed until the job is done.
        protected override void OnClosing(CancelEventArgs e)
        {
            if (this.taskIsRunning)
            {
                this.closeWasRequested = true;
                // Set before base.OnClosing, so any Closing handlers already see the close as
                // cancelled.
                e.Cancel = true;
            }
            base.OnClosing(e);
        }



        // ------------------------------------------------------------------
        // The bottom status link - goes to the web page.
        // ------------------------------------------------------------------

        private void HelpLink_Click(object sender, MouseButtonEventArgs e)
        {
            // The address is handed to the shell, which opens it in the default browser.
            Process.Start(WebsiteHelpAddress);
        }



        // ------------------------------------------------------------------
        // Lights.
        // ------------------------------------------------------------------

        private void SetLight(string colourName)
        {
            // The colour named by the requested resource.
            Color colour = (Color)FindResource(colourName);

            LightGlow.Color = colour;
            LensMiddleStop.Color = colour;

            // Same colour, but see-through towards the edge, so the lens fades out.
            LensEdgeStop.Color = Color.FromArgb(0xCC, colour.R, colour.G, colour.B);
        }



        // ------------------------------------------------------------------
        // The "Check system" checks.
        // ------------------------------------------------------------------

        private void RunSystemChecks()
        {
            this.reportLines = new List<string>();
            this.failCount = 0;

            // The report is recreated from scratch on every click, and overwrites the old one.
            reportLines.Add("QuavoNia add-in for Word - pre-install check - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));



            CheckWindows();

            CheckDotNet();

            CheckRegistryPermission();

            CheckWord();

            CheckWebView2();

            CheckWordRunning();

            CheckAppDataFolder();

            CheckDiskSpace();

            CheckItSwitches();

            CheckOurRegistrations();



            // The result line is always the last line, so that both the window and a text

            // editor show it without having to scroll.
            systemCheckPassed = (failCount == 0);

            if (systemCheckPassed)
            {
                reportLines.Add("RESULT: The add-in CAN be installed on this computer.");
            }
            else
            {
                reportLines.Add("RESULT: The add-in CANNOT be installed yet - fix the [FAIL] items above.");
            }

            SaveReport();
        }



        // The report is always written where IT people can find it: in the app-data folder
        // if at all possible, which needs no special rights.
        private void SaveReport()
        {
            string logFolder = Path.Combine(LocalAppDataFolder(), "QuavoNia", "Logs");
            this.reportFilePath = Path.Combine(logFolder, "TaldaDor_check_report.txt");



            try
            {
                Directory.CreateDirectory(logFolder);
                // The file is written before the "also saved here" line is added, so that line
                // appears only in the window. If saving fails, the line is missing but
                // reportFilePath is still set.
                File.WriteAllLines(reportFilePath, this.reportLines);

                this.reportLines.Add("");
                this.reportLines.Add("This report is also saved here: " + this.reportFilePath);
            }
            catch (Exception)
            {
                // Not being able to save the report must not stop the check itself.
            }
        }



        private void Ok(string text)
        {
            this.reportLines.Add("[OK]   " + text);
        }

        private void Warn(string text)
        {
            this.reportLines.Add("[WARN] " + text);
        }

        private void Fail(string text)
        {
            this.reportLines.Add("[FAIL] " + text);
            this.failCount = this.failCount + 1;
        }

        // Windows version, from the registry. Windows 11's own version number is shown
        // misleadingly as 10.0, so it is checked by build number.
        private void CheckWindows()
        {
            string keyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            string productName = ReadRegistryText(RegistryHive.LocalMachine, keyPath, "ProductName");
            string version = ReadRegistryText(RegistryHive.LocalMachine, keyPath, "DisplayVersion"); // 21H2, 22H2
            string buildText = ReadRegistryText(RegistryHive.LocalMachine, keyPath, "CurrentBuildNumber");
            string ubr = ReadRegistryText(RegistryHive.LocalMachine, keyPath, "UBR"); // update revision

            int buildNumber;
            bool hasBuild = int.TryParse(buildText, out buildNumber);

            // Build 22000 and later is Windows 11, while ProductName may still say Windows 10. For
            // example, "Windows 10 Pro" is shown as "Windows 11 Pro".
            if ((productName != null) && hasBuild && (buildNumber >= 22000))
            {
                productName = productName.Replace("Windows 10", "Windows 11");
            }

            string bitness = "32-bit";
            if (Environment.Is64BitOperatingSystem == true)
            {
                bitness = "64-bit";
            }

            // Any value that could not be read shows as empty text here. This line is always OK
            // and never fails the check.
            Ok(productName + " " + version + " (build " + buildText + "." + ubr + "), " + bitness);
        }



        // .NET 4.8 is in Windows 11, and thereafter always present.
        private void CheckDotNet()
        {
            string releaseText = ReadRegistryText(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");
            int release;
            int.TryParse(releaseText, out release);

            string version = "4.x";
            // Release 533320 and above is reported as 4.8.1, 528040 and above as 4.8, anything
            // lower as "4.x". A missing value parses to 0 and shows as "4.x". This check never
            // fails.
            if (release >= 533320)
            {
                version = "4.8.1";
            }
            else if (release >= 528040)
            {
                version = "4.8";
            }

            Ok(".NET Framework " + version + " (release " + releaseText + ")");
        }



        private void CheckRegistryPermission()
        {
            string testValueName = "QuavoNia_permission_test";
            try
            {
                using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                {
                    // The first level down that does not exist yet, so that the check can
                    // remove again what it creates.
                    string createdFirstKey = null;
                    string checkPath = "";
                    // Walks down the path one level at a time. Suppose
                    // Software\Microsoft\Office\16.0 exists but WEF does not. Then createdFirstKey
                    // is ...\16.0\WEF, and deleting that tree later removes WEF and Developer
                    // together. If every level already exists, only the test value is written and
                    // removed.
                    foreach (string part in DeveloperKeyPath.Split('\\'))
                    {
                        if (checkPath.Length > 0)
                        {
                            checkPath = checkPath + "\\";
                        }

                        checkPath = checkPath + part;

                        using (RegistryKey existing = hkcu.OpenSubKey(checkPath))
                        {
                            if (existing == null)
                            {
                                createdFirstKey = checkPath;
                                break;
                            }
                        }
                    }

                    // Creating and writing the key is the real test: any refusal throws and lands
                    // in the Fail below.
                    using (RegistryKey developerKey = hkcu.CreateSubKey(DeveloperKeyPath))
                    {
                        developerKey.SetValue(testValueName, "test", RegistryValueKind.String);
                        developerKey.DeleteValue(testValueName);
                    }

                    // Remove only what the check itself created.
                    if (createdFirstKey != null)
                    {
                        hkcu.DeleteSubKeyTree(createdFirstKey);
                    }
                }

                Ok("Word's add-in list can be changed");
            }
            catch (Exception)
            {
                Fail("Word's add-in list can't be changed on this computer - ask IT");
            }
        }



        private void CheckWord()
        {
            // App Paths, in the 64-bit view first, then the 32-bit view.
            string appPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe";
            // An empty value name reads the key's default value, which holds the program's path.
            string wordPath = ReadRegistryText(RegistryHive.LocalMachine, appPathsKey, "", RegistryView.Registry64);
            if ((wordPath == null) || (File.Exists(wordPath) == false))
            {
                wordPath = ReadRegistryText(RegistryHive.LocalMachine, appPathsKey, "", RegistryView.Registry32);
            }

            if ((wordPath == null) || (File.Exists(wordPath) == false))
            {
                Fail("Microsoft Word not found - install Word first");
                return;
            }

            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(wordPath);
            string version = (versionInfo.FileMajorPart.ToString() + "." +
                              versionInfo.FileMinorPart.ToString() + "." +
                              versionInfo.FileBuildPart.ToString() + "." +
                              versionInfo.FilePrivatePart.ToString());

            // Word 2016 and later are major version 16.
            if (versionInfo.FileMajorPart < 16)
            {
                Fail("Microsoft Word " + version + " is too old (version 16 or later needed)");
                return;
            }

            string channel = ReadRegistryText(RegistryHive.LocalMachine, ClickToRunKeyPath, "UpdateChannel");
            if (channel == null)
            {
                // Used only when UpdateChannel is absent. DescribeChannel looks for the same
                // channel ids in either value.
                channel = ReadRegistryText(RegistryHive.LocalMachine, ClickToRunKeyPath, "CDNBaseUrl");
            }

            if (channel == null)
            {
                // Those 2 registry names are specific to Click-to-Run builds. The volume
                // licensed channels use different locations for the same information.
                Ok("Microsoft Word " + version);
                Warn("Office's update channel can't be read");
                return;
            }

            Ok("Microsoft Word " + version + " - " + DescribeChannel(channel));
        }



        private void CheckWebView2()
        {
            // pv = product version. It is absent, often completely, and a version of 0.0.0.0 is
            // just as absent. WebView2 belongs to Windows 11, and on Windows 10 it is normally
            // installed only by apps that use it - so that cannot make the install fail.
            string version = ReadRegistryText(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\" + WebView2ClientKeyName, "pv");
            if ((version == null) || (version == "0.0.0.0"))
            {
                version = ReadRegistryText(RegistryHive.CurrentUser, @"Software\" + WebView2ClientKeyName, "pv");
            }

            if ((version == null) || (version == "0.0.0.0"))
            {
                Ok("WebView2 Runtime not found");
                return;
            }

            Ok("WebView2 Runtime " + version);
        }



        private void CheckWordRunning()
        {
            // A warning, not a failure - the install closes Word by itself.
            if (IsWordRunning() == true)
            {
                Warn("Word is running - Install will close Word");
            }
            else
            {
                Ok("Word is not running");
            }
        }



        private void CheckAppDataFolder()
        {
            string folder = Path.Combine(LocalAppDataFolder(), "QuavoNia");
            string testFile = Path.Combine(folder, "TaldaDor_write_test.tmp");
            try
            {
                bool folderWasAlreadyThere = Directory.Exists(folder);

                Directory.CreateDirectory(folder);
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);

                // Only ever remove the folder if this check was the one that created it.
                if (folderWasAlreadyThere == false)
                {
                    // Directory.Delete without recursion. The folder should be empty again, since
                    // the test file was just deleted.
                    Directory.Delete(folder);
                }

                Ok("App-data folder can be written to");
            }
            catch (Exception)
            {
                Fail("Can't save files in the app-data folder - ask IT");
            }
        }



        private void CheckDiskSpace()
        {
            string driveLetter = Path.GetPathRoot(LocalAppDataFolder());
            DriveInfo drive = new DriveInfo(driveLetter);
            // Shown in whole megabytes, rounded down, but the pass or fail test uses bytes.
            // 10,485,760 bytes shows 10 MB and passes. 10,485,759 bytes shows 9 MB and fails.
            long freeMegabytes = drive.AvailableFreeSpace / (1024 * 1024);

            if (drive.AvailableFreeSpace >= MinimumFreeBytes)
            {
                Ok("Disk space: " + freeMegabytes.ToString() + " MB free on " + driveLetter);
            }
            else
            {
                Fail("Only " + freeMegabytes.ToString() + " MB free on " + driveLetter + " - at least 10 MB needed");
            }
        }



        // IT policy switches: all add-ins off is a failure, only the Store off is a warning.
        private void CheckItSwitches()
        {
            if (PolicyIsOn("DisableAllCatalogs") == true)
            {
                Fail("Word add-ins are switched off by IT policy - ask IT to deploy the add-in through Microsoft 365 Integrated apps");
            }
            else
            {
                Ok("Add-ins not switched off by IT policy");
            }

            if (PolicyIsOn("DisableOmexCatalogs") == true)
            {
                Warn("The Microsoft Store for add-ins is switched off by IT policy (this install may still work)");
            }
        }



        // A warning, not a failure - replacing is the normal way to move between the QuavoNia
        // environments.
        private void CheckOurRegistrations()
        {
            this.ourRegistrations = FindOurRegistrations();
            foreach (OurRegistration registration in this.ourRegistrations)
            {
                Warn("The add-in is already installed - points at " + registration.ServerDescription +
                     "; installing will replace it with the production add-in");
            }
        }



        private List<OurRegistration> FindOurRegistrations()
        {
            List<OurRegistration> found = new List<OurRegistration>();

            using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (RegistryKey developerKey = hkcu.OpenSubKey(DeveloperKeyPath))
            {
                if (developerKey == null)
                {
                    return found;
                }

                foreach (string valueName in developerKey.GetValueNames())
                {
                    // Only string values naming an existing, readable file are considered. An
                    // unreadable manifest is skipped without a report line.
                    string value = developerKey.GetValue(valueName) as string;
                    if ((value == null) || (File.Exists(value) == false))
                    {
                        continue;
                    }

                    string manifestText;
                    try
                    {
                        manifestText = File.ReadAllText(value);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    // A match anywhere in the manifest text counts, so entries made by other tools
                    // for the same add-in id are included and can be removed.
                    if (manifestText.Contains(AddInId) == true)
                    {
                        OurRegistration registration = new OurRegistration();
                        registration.ValueName = valueName;
                        registration.ManifestPath = value;
                        registration.ServerDescription = DescribeServer(manifestText);
                        found.Add(registration);
                    }
                }
            }

            return found;
        }



        // Which QuavoNia environment an installed manifest points at, by its web address.
        private static string DescribeServer(string manifestText)
        {
            // The first match wins, so a manifest naming more than one address is reported by the
            // earliest check.
            if (manifestText.Contains("127.0.0.1:3109") == true)
            {
                return "LOCAL (127.0.0.1:3109)";
            }

            if (manifestText.Contains("extensions.dev.addin.example") == true)
            {
                return "DEV (extensions.dev.addin.example)";
            }

            if (manifestText.Contains("extensions.addin.example") == true)
            {
                return "PRODUCTION (extensions.addin.example)";
            }

            return "an unknown server";
        }



        private static string DescribeChannel(string channelAddress)
        {
            // Lower-cased only for matching, so the case of the stored text does not matter. The
            // original text is what the fallback shows.
            string lower = channelAddress.ToLowerInvariant();

            if (lower.Contains("492350f6-3a01-4f97-b9c0-c7c6ddf67d60") == true) { return "Current Channel"; }
            if (lower.Contains("64256afe-f5d9-4f86-8936-8840a6a4f5be") == true) { return "Current Channel (Preview)"; }
            if (lower.Contains("55336b82-a18d-4dd6-b5f6-9e5095c314a6") == true) { return "Monthly Enterprise Channel"; }
            if (lower.Contains("7ffbc6bf-bc32-4f92-8982-f9dd17fd3114") == true) { return "Semi-Annual Enterprise Channel"; }
            if (lower.Contains("b8f9b850-328d-4355-9145-c59439a0c4cf") == true) { return "Semi-Annual Enterprise Channel (Preview)"; }
            if (lower.Contains("5440fd1f-7ecb-4221-8110-145efaa6372f") == true) { return "Beta Channel"; }

            // An on-premises location, or a system that keeps its own copy.
            return "update channel " + channelAddress;
        }



        private static bool PolicyIsOn(string switchName)
        {
            string fromUser = ReadRegistryText(RegistryHive.CurrentUser, PolicyKeyPath, switchName);
            string fromComputer = ReadRegistryText(RegistryHive.LocalMachine, PolicyKeyPath, switchName);

            // DWORD values are turned into text by ReadRegistryText, so a policy value of 1
            // compares as "1". Either the user or the machine policy is enough. Absent or any
            // other value counts as off.
            return ((fromUser == "1") || (fromComputer == "1"));
        }



        private static bool IsWordRunning()
        {
            Process[] running = Process.GetProcessesByName("WINWORD");
            return (running.Length > 0);
        }



        private static string LocalAppDataFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }



        // A registry value, or null if the key, the value, or reading it, is absent.
        private static string ReadRegistryText(RegistryHive hive, string keyPath, string valueName, RegistryView view = RegistryView.Registry64)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey key = baseKey.OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    return null;
                }

                object value = key.GetValue(valueName);
                if (value == null)
                {
                    return null;
                }

                // DWORD and other non-string values come back as their ToString text. For example,
                // a DWORD of 1 gives "1".
                return value.ToString();
            }
        }





        // The folder and the manifest file created by this helper.
        private static string OurFolder()
        {
            return Path.Combine(LocalAppDataFolder(), "QuavoNia");
        }

        private static string OurManifestPath()
        {
            return Path.Combine(OurFolder(), "TaldaDor_common_manifest.xml");
        }

        // ==================================================================

        // Install.

        // ==================================================================

        private async Task<bool> RunInstall()
        {
            // Must equal the number of steps logged below, which show as "[3/5]" and so on.
            int stepCount = 5;

            StartTaskLog("install");

            // 1. Word closed.
            this.taskLogLines.Add("[1/" + stepCount.ToString() + "] Checking that Word is closed...");
            string closeProblem = await CloseWordPolitely("Install");
            if (closeProblem != null)
            {
                return StopTask(closeProblem, "TaldaDor_install_log.txt");
            }

            // 2. Remove earlier installs.
            this.taskLogLines.Add("[2/" + stepCount.ToString() + "] Removing any earlier installs of the add-in...");
            // Runs before the new manifest is written, so only one entry of ours is left
            // afterwards. It can also delete the manifest at OurManifestPath, which step 3 then
            // writes again.
            string removeProblem = RemoveOurRegistrations("OK - none found.");
            if (removeProblem != null)
            {
                return StopTask(removeProblem, "TaldaDor_install_log.txt");
            }

            // 3. Write the manifest, with a fresh cache-buster on the task pane address.
            this.taskLogLines.Add("[3/" + stepCount.ToString() + "] Saving the add-in's manifest...");
            // Only the query number on the task pane address changes between installs.
            string randomNumber = new Random().Next(1000, 10000).ToString();
            try
            {
                string manifestText = ReadBuiltInManifest();

                // Every occurrence of "taskpane.html" in the manifest gets the query. For example,
                // "taskpane.html" becomes "taskpane.html?v=4821". The number is 1000 to 9999, so
                // always four digits.
                manifestText = manifestText.Replace("taskpane.html", "taskpane.html?v=" + randomNumber);

                string tempPath = Path.Combine(OurFolder(), "TaldaDor_common_manifest.tmp.xml");

                Directory.CreateDirectory(OurFolder());
                // Written without a byte-order mark, matching how the built-in manifest is read.
                // The file goes to a temporary name first, so the registered path never holds a
                // half-written manifest.
                File.WriteAllText(tempPath, manifestText, new UTF8Encoding(false));

                // File.Replace needs the destination to exist and File.Move needs it to be absent,
                // hence the two branches. The null backup name means no copy of the old manifest
                // is kept.
                if (File.Exists(OurManifestPath()) == true)
                {
                    File.Replace(tempPath, OurManifestPath(), null);
                }
                else
                {
                    File.Move(tempPath, OurManifestPath());
                }
            }
            catch (Exception)
            {
                return StopTask("could not write " + OurManifestPath(), "TaldaDor_install_log.txt");
            }

            this.taskLogLines.Add("        OK - saved as " + OurManifestPath() + " (?v=" + randomNumber + ").");

            // 4. Register it.
            this.taskLogLines.Add("[4/" + stepCount.ToString() + "] Adding the add-in to Word's add-in list...");
            try
            {
                using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                using (RegistryKey developerKey = hkcu.CreateSubKey(DeveloperKeyPath))
                {
                    // The value name is the add-in id and the value is the manifest path.
                    // FindOurRegistrations matches on the manifest's contents, not on this name.
                    developerKey.SetValue(AddInId, OurManifestPath(), RegistryValueKind.String);
                }
            }
            catch (Exception)
            {
                return StopTask("could not add the add-in to Word's add-in list (HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\16.0\\WEF\\Developer)", "TaldaDor_install_log.txt");
            }
            this.taskLogLines.Add("        OK - added.");

            // 5. Check.
            this.taskLogLines.Add("[5/" + stepCount.ToString() + "] Checking the installation...");
            bool ok = false;
            foreach (OurRegistration registration in FindOurRegistrations())
            {
                // All three must match: this entry's name, the path just written, and a manifest
                // that DescribeServer reports as production. An entry pointing anywhere else means
                // the install did not take.
                if ((registration.ValueName == AddInId) &&
                    (registration.ManifestPath == OurManifestPath()) &&
                    (registration.ServerDescription == "PRODUCTION (extensions.addin.example)"))
                {
                    ok = true;
                }
            }

            if (ok == false)
            {
                return StopTask("the add-in's entry or its file is missing or not as expected: " + OurManifestPath(), "TaldaDor_install_log.txt");
            }

            this.taskLogLines.Add("        OK - the production add-in is installed.");

            this.taskLogLines.Add("");
            this.taskLogLines.Add("The add-in is installed. To start it in Word, see the user guide.");

            SaveTaskLog("TaldaDor_install_log.txt");

            return true;
        }



        // The manifest file is in the executable program, so that it cannot go missing.
        private static string ReadBuiltInManifest()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The name must match the embedded resource exactly. A missing resource gives a null
            // stream. The exception that follows is caught in RunInstall, which then stops at step
            // 3.
            using (Stream stream = assembly.GetManifestResourceStream(BuiltInManifestName))
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
            {
                return reader.ReadToEnd();
            }
        }



        // ==================================================================

        // Uninstall.

        // ==================================================================

        private async Task<bool> RunUninstall()
        {
            int stepCount = 3;

            StartTaskLog("uninstall");

            this.taskLogLines.Add("[1/" + stepCount.ToString() + "] Checking that Word is closed...");
            string closeProblem = await CloseWordPolitely("Uninstall");
            if (closeProblem != null)
            {
                return StopTask(closeProblem, "TaldaDor_uninstall_log.txt");
            }

            this.taskLogLines.Add("[2/" + stepCount.ToString() + "] Removing the add-in...");
            string removeProblem = RemoveOurRegistrations("OK - the add-in was not installed.");
            if (removeProblem != null)
            {
                return StopTask(removeProblem, "TaldaDor_uninstall_log.txt");
            }

            this.taskLogLines.Add("[3/" + stepCount.ToString() + "] Checking...");
            // Checked again from the registry, so an entry that came back or was never removed is
            // reported instead of assumed gone.
            if (FindOurRegistrations().Count > 0)
            {
                return StopTask("an install of the add-in is still in Word's add-in list", "TaldaDor_uninstall_log.txt");
            }
            this.taskLogLines.Add("        OK - no installs of the add-in left.");

            this.taskLogLines.Add("");
            this.taskLogLines.Add("The add-in has been removed. It is now safe to install the QuavoNia");
            this.taskLogLines.Add("add-in for Word from the Microsoft Store or through your IT department.");

            SaveTaskLog("TaldaDor_uninstall_log.txt");

            return true;
        }



        // Removes this helper's own entry/entries, and any file it had written in our folder.
        // A null return means it worked; otherwise it is the problem, for the task log.
        private string RemoveOurRegistrations(string noneFoundLine)
        {
            List<OurRegistration> registrations = FindOurRegistrations();

            foreach (OurRegistration registration in registrations)
            {
                this.taskLogLines.Add("        Removing " + registration.ManifestPath + " (pointed at " + registration.ServerDescription + ")");

                try
                {
                    using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                    using (RegistryKey developerKey = hkcu.OpenSubKey(DeveloperKeyPath, true))
                    {
                        developerKey.DeleteValue(registration.ValueName);
                    }
                }
                catch (Exception)
                {
                    // Stops at the first failure. Entries earlier in the list are already gone and
                    // later ones are left in place.
                    return "could not remove the entry " + registration.ValueName + " from Word's add-in list";
                }

                // Only ever delete the file if it is actually in our own folder, never one
                // that points somewhere else.
                if (string.Equals(Path.GetDirectoryName(registration.ManifestPath), OurFolder(), StringComparison.OrdinalIgnoreCase) == true)
                {
                    try
                    {
                        File.Delete(registration.ManifestPath);
                    }
                    catch (Exception)
                    {
                        return "could not delete " + registration.ManifestPath;
                    }
                }
            }

            if (registrations.Count == 0)
            {
                this.taskLogLines.Add("        " + noneFoundLine);
            }
            else
            {
                this.taskLogLines.Add("        OK - removed " + registrations.Count.ToString() + ".");
            }

            return null;
        }



        private const int WordCloseSeconds = 60;

        // Set once a running Word was reached and asked to quit, so that a Word that stays
        // open can be told apart from one running in the background.
        private volatile bool quitRequestReachedWord;

        private async Task<string> CloseWordPolitely(string taskName)
        {
            // A null return means Word is gone and the job can go on. Any other return is the
            // problem line for the log.
            if (IsWordRunning() == false)
            {
                this.taskLogLines.Add("        OK - Word is not running.");
                return null;
            }

            DateTime deadline = DateTime.Now.AddSeconds(WordCloseSeconds);

            // Word may show a dialogue of its own while it closes (an unsaved-file question).
            // That is answered by the user in Word's own window, not by this helper.
            this.quitRequestReachedWord = false;
            // Not awaited on purpose: Quit can block while Word shows its own save question. The
            // loop below limits the wait, whatever AskWordToQuit is doing.
            Task.Run(() => AskWordToQuit());

            // Polls once a second until Word is gone or the deadline passes. With 60 seconds that
            // is about 60 checks. The await keeps the window responsive in between.
            while ((IsWordRunning() == true) && (DateTime.Now < deadline))
            {
                await Task.Delay(1000);
            }

            if (IsWordRunning() == false)
            {
                this.taskLogLines.Add("        OK - Word has been closed.");
                return null;
            }

            // Word's process is still there but could not be reached as the active
            // Word.Application object. Asking the user to close a window they may not see would
            // not help.
            if (this.quitRequestReachedWord == true)
            {
                // taskName is placed into the sentence as it stands, for example "then Install
                // again."
                return "Word is still open. Close Word yourself, then " + taskName + " again.";
            }

            return "Word is running in the background - restart the computer, then try again.";
        }



        // Asks the running Word to quit. Any error is swallowed; the caller keeps checking
        // whether Word has gone.
        private void AskWordToQuit()
        {
            object wordApplication = null;
            try
            {
                wordApplication = Marshal.GetActiveObject("Word.Application");
                // Set before Quit is called, so a Word that was reached but then refused or threw
                // still counts as reached. This is how "close it yourself" is told apart from
                // "running in the background".
                this.quitRequestReachedWord = true;
                dynamic word = wordApplication;
                word.Quit();
            }
            catch (Exception)
            {
                // Word could not be reached or would not quit. The main thread keeps
                // checking until Word closes or the time runs out.
            }
            finally
            {
                if (wordApplication != null)
                {
                    // Released in every case, including when Quit threw, so this helper holds no
                    // reference that could keep Word alive.
                    Marshal.ReleaseComObject(wordApplication);
                }
            }
        }



        // ==================================================================

        // The task log shown in the "Full report" window, and saved to a file.

        // ==================================================================

        private void StartTaskLog(string taskName)
        {
            this.taskLogLines = new List<string>();
            this.taskLogLines.Add("QuavoNia add-in for Word - " + taskName + " - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            this.taskLogLines.Add("");
        }

        // Returns false, so that a failure can be handed straight back.
        private bool StopTask(string problem, string logFileName)
        {
            this.taskLogLines.Add("STOPPED: " + problem);
            // Every failed path saves its log too. Each run overwrites the previous log of the
            // same name.
            SaveTaskLog(logFileName);
            return false;
        }

        private void SaveTaskLog(string logFileName)
        {
            string logFolder = Path.Combine(OurFolder(), "Logs");
            string logPath = Path.Combine(logFolder, logFileName);

            try
            {
                Directory.CreateDirectory(logFolder);
                File.WriteAllLines(logPath, this.taskLogLines);

                // Added after the file is written, so only the on-screen log shows where it was
                // saved.
                this.taskLogLines.Add("");
                this.taskLogLines.Add("This log is also saved here: " + logPath);
            }
            catch (Exception)
            {
                // Not being able to save the log must not stop the task itself.
            }
        }



        // One add-in entry in Word's add-in list whose manifest is ours.
        private class OurRegistration
        {
            public string ValueName;
            public string ManifestPath;
            public string ServerDescription;
        }
    }
}
