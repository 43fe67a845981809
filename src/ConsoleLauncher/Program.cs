/*
 * Performs the launcher update flow with fixed download URLs: MainOrNot sets the paths from this
 * executable's folder and goes straight to CheckLauncherVersion, with no login-server lookup,
 * marker files or argument handling. CheckLauncherVersion chooses LauncherReady, UpdateLauncher or
 * DownloadLauncher from the online and local launcher ver text, and those paths end in StartApp,
 * restarting this console elevated when the root folder is not writable. debugFlag starts true and
 * debug only writes to the console. All state is held in static fields that MainOrNot must fill
 * before any other method runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Ionic.Zip;

namespace ConsoleLauncher
{
    class BRLauncher
    {
        private const string consoleUrl = "https://download.gameportal.example/pc/console/";
        private const string launcherUrl = "https://download.gameportal.example/pc/launcher/";
        private const string clientUrl = "https://download.gameportal.example/pc/client/";
        

        private const string launcherFolderName = "launcher";
        private const string launcherZipFile = "launcher.zip";
        private const string launcherSwfFile = "BrokenRanksLauncher.swf";
        private const string clientFolderName = "client";
        /// <summary>
        /// These stay empty until MainOrNot assigns them, and every file path below is built from
        /// them.
        /// </summary>
        private static string launcherFolderPath = "";
        private static string launcherExePath = "";        
        private static string bootExePath = "";
        private static string rootDir = "";        
        private static bool debugFlag = true;
        /// <summary>
        /// This header is sent only by the version read in CheckLauncherVersion; the other
        /// WebClients in this class add no user-agent.
        /// </summary>
        private static string userAgentString = "BrokenrRanks - console";

        private static void MainOrNot(string[] args)
        {
            debug("Hello! Bitches!");

            rootDir = AssemblyDirectory;
            launcherFolderPath = rootDir + "\\launcher";
            launcherExePath = rootDir + "\\launcher\\BrokenRanksLauncher.exe";
            bootExePath = rootDir + "\\ConsoleLauncher.exe";

            // Control returns here only after the whole chain, including any process start, has
            // finished.
            CheckLauncherVersion();
        }
        /// <summary>
        /// Compares the online and local launcher ver text exactly. On a mismatch, the part before
        /// the first dot decides: "3.1" against "3.2" updates the swf, while "2.9" against "3.0",
        /// or a missing local file read as "-", downloads the full zip. If the online ver cannot be
        /// read, the installed launcher is started as it is.
        /// </summary>
        private static void CheckLauncherVersion()
        {
            string OnlineVersion = "1.0";
            string CurrentVersion = "-";
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("user-agent", userAgentString);
                    using (StreamReader reader = new StreamReader(client.OpenRead(launcherUrl + "ver")))
                    {
                        OnlineVersion = reader.ReadToEnd();
                    }
                    debug("Newest launcher version is: " + OnlineVersion);
                }
            }
            catch (Exception ex)
            {
                debug(ex.StackTrace);
                debug("Can't connect to: " + launcherUrl + "ver");
                LauncherReady();                
                return;
            }

            try
            {
                debug("check launcher version in: " + launcherFolderPath + "\\ver");
                CurrentVersion = File.ReadAllText(launcherFolderPath + "\\ver", System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                debug("File not found: " + launcherFolderPath + "\\ver");
            }
            debug("Current Launcher Version is: " + CurrentVersion);

            if (CurrentVersion.Equals(OnlineVersion))
            {
                LauncherReady();
            }
            else
            {
                debug(CurrentVersion.Split('.')[0] + " vs " + OnlineVersion.Split('.')[0]);
                if (CurrentVersion.Split('.')[0].Equals(OnlineVersion.Split('.')[0]))
                {
                    UpdateLauncher();
                }
                else
                {
                    DownloadLauncher();
                }
            }
        }

        /// <summary>
        /// Downloads the swf and then the ver file with one WebClient; if the swf fails, the ver
        /// file is not rewritten and the next run retries. A WebException still starts the
        /// installed launcher, while other exceptions are only logged and nothing is started.
        /// </summary>
        private static void UpdateLauncher()
        {
            debug("Updating Launcher!");

            // Without write access this console restarts itself elevated and this instance stops.
            if (!IsDirectoryWritable(rootDir))
            {
                debug("Restarting Console!");
                StartApp(bootExePath, true);
                return;
            }

            string swfUrl = launcherUrl + launcherSwfFile;

            try
            {
                using (WebClient client = new WebClient())
                {
                    debug("Downloading launcher update...");                    
                    client.DownloadFile(swfUrl, launcherFolderPath + "/" + launcherSwfFile);
                    client.DownloadFile(launcherUrl + "ver", launcherFolderPath + "/ver");
                    debug("Downloaded!");
                    LauncherReady();
                }                
            }
            catch (WebException swfex)
            {
                debug("Error1: " + swfex.StackTrace);
                debug("Can't connect to " + swfUrl);
                LauncherReady();                
            }
            catch (Exception e)
            {
                debug("Error2: " + e.StackTrace);                
            }            
        }


        /// <summary>
        /// Downloads the launcher zip, replaces the launcher folder with its contents and deletes
        /// the zip. The old folder is removed only after the download has succeeded. Any exception,
        /// whether from the download, the delete or the extraction, is logged and then
        /// LauncherReady tries to start whatever remains.
        /// </summary>
        private static void DownloadLauncher()
        {
            debug("Downloading Launcher!");

            if (!IsDirectoryWritable(rootDir))
            {
                StartApp(bootExePath, true);
                return;                
            }
            debug("Yay! It's writable");
            try
            {
                using(WebClient client = new WebClient())
                {
                    debug("Downloading launcher...");
                    client.DownloadFile(launcherUrl + launcherZipFile, rootDir + "/" + launcherZipFile);                
                    debug("Downloaded zip file!");

                    string zipPath = rootDir + "/launcher.zip";
                    string extractPath = rootDir + "/launcher/";

                    if (Directory.Exists(extractPath))
                    {
                        debug("Deleting launcher folder.");
                        // Recursive delete so that no file from the previous install is left
                        // beside the newly extracted ones.
                        Directory.Delete(extractPath, true);
                    }
                
                    using (ZipFile zipFile = ZipFile.Read(zipPath))
                    {                    
                        zipFile.ExtractAll(extractPath);                
                    }
                    debug("Extracted zip file!");
                    File.Delete(zipPath);
                    LauncherReady();
                }
            }
            catch (Exception e)
            {
                debug("Error2: " + e.StackTrace);
                LauncherReady();
            }
        }

        /// <summary>
        /// With write access the launcher starts normally. Otherwise it is elevated when either the
        /// client or the console ver file differs from the server's, and starts normally only when
        /// both match.
        /// </summary>
        private static void LauncherReady()
        {
            debug("Launcher is ready.");
            
            if (IsDirectoryWritable(rootDir))
            {
                debug("YES!");
                StartApp(launcherExePath, false);
                return;
            }
            else
            {
                debug("NO!");
                bool clientUpdated = sameVersions(clientUrl + "ver", rootDir + "\\client\\ver");
                bool consoleUpdated = sameVersions(consoleUrl + "ver", rootDir + "\\ver");
                debug("Newest version client: " + clientUpdated + " / console: " + consoleUpdated);
                if (!consoleUpdated || !clientUpdated)
                {
                    StartApp(launcherExePath, true);
                    return;
                }
                StartApp(launcherExePath, false);
            }            
        }

        /// <summary>
        /// True only for an exact string match. An unreachable server leaves "1.0" and a missing
        /// local file leaves "0.0", so if both fail the result is false and LauncherReady elevates.
        /// </summary>
        private static bool sameVersions(string remoteVersionPath, string localVersionPath)
        {
            debug("Check version " + localVersionPath + " vs " + remoteVersionPath);
            string newestVersion = "1.0";
            string currentVersion = "0.0";
            try
            {
                using (var client = new WebClient())
                using (StreamReader reader = new StreamReader(client.OpenRead(remoteVersionPath)))
                {
                    newestVersion = reader.ReadToEnd();
                }
                debug("Newest client version is: " + newestVersion);

            }
            catch (Exception ex)
            {
                debug("Can't connect to: " + clientUrl + "ver");
            }
            try
            {
                currentVersion = File.ReadAllText(localVersionPath, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                debug("File not found: " + rootDir + "\\client\\ver");
            }
            debug("Current version: " + currentVersion + " vs " + newestVersion);

            if (currentVersion.Equals(newestVersion))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the launcher normally when the client ver text matches the server's, or when the
        /// root folder is writable; otherwise it starts it elevated. The writability check runs
        /// only after a mismatch.
        /// </summary>
        private static void CheckClientVersionArch()
        {
            debug("Check client version.");
            string newestVersion = "1.0";
            string currentVersion = "0.0";
            try
            {
                using (var client = new WebClient())
                using (StreamReader reader = new StreamReader(client.OpenRead(clientUrl + "ver")))
                {
                    newestVersion = reader.ReadToEnd();
                }
                debug("Newest client version is: " + newestVersion);

            }
            catch (Exception ex)
            {
                debug("Can't connect to: " + clientUrl + "ver");
            }
            try
            {
                currentVersion = File.ReadAllText(rootDir + "\\client\\ver", System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                debug("File not found: " + rootDir + "\\client\\ver");
            }
            debug("Current client version is: " + currentVersion);

            if (currentVersion.Equals(newestVersion) || IsDirectoryWritable(rootDir))
            {
                StartApp(launcherExePath, false);
            }
            else
            {
                StartApp(launcherExePath, true);
            }
        }

        /// <summary>
        /// Starts exePath at once, with no pause and no arguments; "runas" with UseShellExecute
        /// requests elevation. A Win32Exception with code 1223 is reported on the console, and any
        /// other failure in a "Can't find" message box.
        /// </summary>
        private static void StartApp(string exePath, bool adminRights)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(exePath);
            if (adminRights)
            {
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
            }
            try
            {
                Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                if (ex.NativeErrorCode == 1223)
                {
                    Console.Write("Why you no select Yes?");
                }
                else
                {
                    MessageBox.Show("Can't find: " + exePath, "Network Problem", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Can't find: " + exePath, "Network Problem", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }


        private static void FatalError()
        {
            MessageBox.Show("Can't connect to the server. Please check your internet connection.", "Network Problem", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Converts the assembly's CodeBase URI into an unescaped local path and returns its
        /// folder.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);

                return Path.GetDirectoryName(path);
            }            
        }

        /// <summary>
        /// Probes write access by creating a random file that is deleted as soon as the empty using
        /// block closes it; a failure returns false unless throwIfFails asks for a rethrow.
        /// </summary>
        public static bool IsDirectoryWritable2(string dirPath, bool throwIfFails = false)
        {
            try
            {
                debug("Is directory is writable?");
                using (File.Create(Path.Combine(dirPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { }
                debug("Directory is writable");
                return true;                
            }
            catch
            {
                debug("Directory is NOT writable");
                if (throwIfFails)
                    throw;
                else
                    return false;
            }
        }

        /// <summary>
        /// Reads the folder's ACL instead of writing to it. The ReadOnly attribute, or any Deny
        /// rule for WriteData on the user or one of its groups, gives false; otherwise the result
        /// is true only if such an Allow rule exists. A missing path throws from
        /// File.GetAttributes.
        /// </summary>
        public static bool IsDirectoryWritable(string fileName)
        {
            debug("Is Writable?");
            FileAttributes fileAttributes = File.GetAttributes(fileName);
            if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) return false;

            AuthorizationRuleCollection rules = File.GetAccessControl(fileName).GetAccessRules(true, true, typeof(SecurityIdentifier));
            IdentityReferenceCollection groups = WindowsIdentity.GetCurrent().Groups;
            String sidCurrentUser = WindowsIdentity.GetCurrent().User.Value;

            if (rules.OfType<FileSystemAccessRule>().Any(r =>
                    (groups.Contains(r.IdentityReference) || r.IdentityReference.Value == sidCurrentUser) &&
                    r.AccessControlType == AccessControlType.Deny &&
                    (r.FileSystemRights & FileSystemRights.WriteData) == FileSystemRights.WriteData))
                return false;

            return rules.OfType<FileSystemAccessRule>().Any(r =>
                    (groups.Contains(r.IdentityReference) || r.IdentityReference.Value == sidCurrentUser) &&
                    r.AccessControlType == AccessControlType.Allow &&
                    (r.FileSystemRights & FileSystemRights.WriteData) == FileSystemRights.WriteData);
        }

        private static void debug(string msg)
        {
            // debugFlag is initialised to true and never cleared here, so every message reaches
            // the console.
            if (debugFlag)
            {
                Console.WriteLine(msg);
            }
        }
    }
}
