/*
 * Starts the game by finding a login server that answers, reading a download base address from it,
 * bringing the local launcher folder up to the online version, and then starting the launcher
 * executable. Main fills the path fields from this executable's own folder, reads the DEBUG and
 * TEST marker files and the command-line arguments, then calls ChooseURL. ChooseURL tries each
 * login host in turn and, on success, calls CheckLauncherVersion. CheckLauncherVersion compares
 * the online and local "ver" text and picks LauncherReady, UpdateLauncher or DownloadLauncher, and
 * each of those ends in LauncherReady or StartApp. When the install folder is not writable, the
 * two update paths restart this console with the "runas" verb, while LauncherReady elevates the
 * launcher only when a client or console version differs. All shared state lives in static fields,
 * so Main must run before any other method.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using Ionic.Zip;

namespace ConsoleLauncher
{
    class ConsoleLAuncherBR
    {
        private static string downloadDomain = "https://download.gameportal.example";
        private static string consoleUrl = "https://download.gameportal.example/pc/console/";
        private static string launcherUrl = "https://download.gameportal.example/pc/launcher/";
        private static string clientUrl = "https://download.gameportal.example/pc/client/";        

        private const string launcherFolderName = "launcher";
        private const string launcherZipFile = "launcher.zip";
        private const string launcherSwfFile = "BrokenRanksLauncher.swf";
        private const string clientFolderName = "client";

        private const string userAgentString = "BrokenRanks - console";

        /// <summary>
        /// These path fields stay empty until Main assigns them, and every method that touches the
        /// disk builds its paths from them.
        /// </summary>
        private static string launcherFolderPath = "";
        private static string launcherExePath = "";
        private static string bootExePath = "";
        private static string rootDir = "";
        /// <summary>
        /// Controls console echo in debug and the ENTER pauses before a process starts and on
        /// errors; a second argument of "bg" clears it even when the DEBUG file exists.
        /// </summary>
        private static bool debugFlag = false;
        /// <summary>
        /// Set only by a TEST file in the root folder; it switches ChooseURL to the test endpoint
        /// on every login host.
        /// </summary>
        private static bool testFlag = false;

        /// <summary>
        /// Controls appending to the debugLog file; unlike debugFlag, the "bg" argument does not
        /// clear it.
        /// </summary>
        private static bool debugLog = false;


        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        static void Main(string[] args)
        {
            // Registers the embedded-assembly resolver first, so the zip library can be loaded
            // when DownloadLauncher first needs it.
            Costura.AssemblyLoader.Attach();
            Console.WriteLine("Installing BrokenRanks...");
            debug("Hello!");

            rootDir = AssemblyDirectory;
            launcherFolderPath = rootDir + "\\launcher";
            launcherExePath = rootDir + "\\launcher\\BrokenRanksLauncher.exe";
            bootExePath = rootDir + "\\ConsoleLauncher.exe";
            // A file named DEBUG next to the executable turns on both console output and the log
            // file, before any further debug call uses rootDir.
            if (File.Exists(rootDir + "\\DEBUG"))
            {
                Console.WriteLine("[DEBUG]");
                debugFlag = true;
                debugLog = true;
            }
            debug("root dir: " + rootDir);

            if (args.Length > 0)
            {                
                if (args.Length > 1)
                {
                    // "bg" is read only as the second argument, so it silences the console and
                    // pauses while logging to file continues.
                    if (args[1].Equals("bg"))
                    {
                        debugFlag = false;
                    }
                } 

                // With "clear", the ver files are deleted so that the checks below treat
                // everything as out of date. If the folder is not writable, this process starts an
                // elevated copy of itself with the same arguments joined by spaces (for example
                // {"clear","bg"} becomes "clear bg"), so the copy takes this same branch, and this
                // instance returns without contacting any server.
                if (args[0].Equals("clear"))
                {
                    Console.WriteLine("[Close Launcher]");
                    debug("[Close Launcher]");
                    System.Threading.Thread.Sleep(1000);
                    if (!IsDirectoryWritable(rootDir))
                    {
                        debug("Restarting Console!");
                        StartApp(bootExePath, true, string.Join(" ", args));
                        return;
                    }
                    ClearVerFiles();
                }
            }            
            // Read after the "clear" branch, so an elevated copy started from there reads the TEST
            // file for itself.
            if (File.Exists(rootDir + "\\TEST"))
            {
                Console.WriteLine("[TEST]");
                testFlag = true;
            }
            
            ChooseURL(0);
        }

        /// <summary>
        /// Tries the login hosts in array order by recursion, with count as the index of the host
        /// to try. Each failure calls itself with count + 1; once count reaches the array length
        /// (5), the user is asked. Escape ends the program, and any other key restarts from index
        /// 0.
        /// </summary>
        private static void ChooseURL(int count)
        {
            string[] servers = { "login.gameportal.example", "login-pl.gameportal.example", "login-fr.gameportal.example", "login-us.gameportal.example", "login-de.gameportal.example" };

            if (count >= servers.Length)
            {
                Console.WriteLine("All servers are unavailable.");
                Console.WriteLine("Press ENTER to retry or ESC to exit.");
                var key = Console.ReadKey();
                if (key.Key == ConsoleKey.Escape)
                {
                    Console.WriteLine("Closing Broken Ranks Console...");
                    System.Threading.Thread.Sleep(2000);
                    return;
                }
                Console.WriteLine("Retrying to connect...");
                System.Threading.Thread.Sleep(2000);
                ChooseURL(0);

            } else
            {
                string loginUrl;
                if (testFlag)
                {
                    // The test and normal endpoints differ only in the script name; the host comes
                    // from the same list.
                    loginUrl = "https://" + servers[count] + "/func/download_test_url.php";
                } else
                {
                    loginUrl = "https://" + servers[count] + "/func/download_url.php";
                }

                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Headers.Add("user-agent", userAgentString);
                        using (StreamReader reader = new StreamReader(client.OpenRead(loginUrl)))
                        {
                            // The whole response body is used as the domain without trimming, so
                            // any trailing newline from the server ends up inside every derived
                            // URL.
                            downloadDomain = reader.ReadToEnd();
                        }
                        client.Dispose();
                    }                    
                    debug("Download domain: " + downloadDomain);
                    consoleUrl = downloadDomain + "pc/console/";
                    launcherUrl = downloadDomain + "pc/launcher/";
                    clientUrl = downloadDomain + "pc/client/";
                }
                catch (Exception ex)
                {
                    debug("Can't connect to: " + loginUrl);
                    ++count;
                    ChooseURL(count);
                    return;
                }
                // Reached only after a host answered and the URLs were rebuilt.
                CheckLauncherVersion();
            }
            
        }

        /// <summary>
        /// Deletes the root, launcher and client ver files and the client "zip_step" file. With the
        /// launcher ver gone, CheckLauncherVersion reads "-" as the local version, whose major part
        /// "-" differs from a numeric online major such as "2", so a full DownloadLauncher follows.
        /// File.Delete does not throw for a missing file but does throw DirectoryNotFoundException
        /// for a missing folder, which is why the launcher and client deletes are wrapped and the
        /// root delete is not.
        /// </summary>
        private static void ClearVerFiles()
        {
            try
            {
                File.Delete(launcherFolderPath + "\\ver");
            }
            catch (DirectoryNotFoundException) { }
            File.Delete(AssemblyDirectory + "\\ver");
            try
            {
                File.Delete(AssemblyDirectory + "\\client\\ver");
                File.Delete(AssemblyDirectory + "\\client\\zip_step");
            }
            catch (DirectoryNotFoundException) { }
            debug("ver files deleted");
        }

        /// <summary>
        /// Reads the online launcher ver and the local launcher ver and compares them as exact
        /// strings. If they differ, the text before the first dot decides: local "2.3" and online
        /// "2.4" share "2" and go to UpdateLauncher, while "1.9" against "2.0" goes to
        /// DownloadLauncher. If the online file cannot be read, the installed launcher is started
        /// as it is.
        /// </summary>
        private static void CheckLauncherVersion()
        {
            string OnlineVersion = "1.0";
            // The "-" default stands for a missing local file; it has no dot, so its whole text is
            // compared as the major part, which sends a missing file to the full download.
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
                    client.Dispose();
                }
            }            
            catch (Exception ex)
            {
                debug(ex.StackTrace);
                debug("Can't connect to: " + launcherUrl + "ver");
                // The installed launcher is started before the debug pause, so a pause only holds
                // this console open.
                LauncherReady();
                if (debugFlag)
                {
                    debug("PRESS ENTER TO EXIT");
                    Console.ReadLine();
                }
                return;
            }

            try {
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
            } else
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
        /// Replaces only the launcher swf and then the ver file. The ver file is written second, so
        /// if the swf download fails the old version stays recorded and the next run tries the
        /// update again. A WebException still starts the old launcher; any other exception is only
        /// logged and nothing is started.
        /// </summary>
        private static void UpdateLauncher()
        {
            debug("Updating Launcher!");

            // Without write access this console restarts itself elevated with no arguments, and
            // the elevated copy repeats the whole check from the start.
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
                    client.Headers.Add("user-agent", userAgentString);
                    client.DownloadFile(swfUrl, launcherFolderPath + "/" + launcherSwfFile);
                    debug("Downloaded swf!");
                    client.Dispose();
                }
                using (WebClient client2 = new WebClient())
                {
                    client2.Headers.Add("user-agent", userAgentString);
                    client2.DownloadFile(launcherUrl + "ver", launcherFolderPath + "/ver");
                    debug("Downloaded ver!");
                    client2.Dispose();
                }
                LauncherReady();
            }
            catch (WebException swfex)
            {
                debug("Error1: " + swfex.StackTrace);
                debug(swfex.Message);
                debug("Can't connect to " + swfUrl);
                LauncherReady();                
            }
            catch (Exception e)
            {
                debug("Error2: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Downloads the full launcher zip into the root folder, deletes the existing launcher
        /// folder, extracts the zip there and removes the zip. The old folder is deleted only after
        /// the download has succeeded, so a failed download leaves the old launcher in place. Every
        /// outcome ends in LauncherReady, and in debug the error paths then wait for ENTER.
        /// </summary>
        private static void DownloadLauncher()
        {
            debug("Downloading Launcher!");
            
            if (!IsDirectoryWritable(rootDir))
            {                
                StartApp(bootExePath, true);
                return;
            } else
            {
                debug("Yay! It's writable");
            }
            string launcherZipUrl = launcherUrl + launcherZipFile;
            try
            {
                using (WebClient client = new WebClient())
                {
                    debug("Downloading launcher.... " + launcherZipUrl);
                    client.Headers.Add("user-agent", userAgentString);
                    client.DownloadFile(launcherZipUrl, rootDir + "/" + launcherZipFile);
                    debug("Downloaded zip file!");

                    // This is the same file the download just wrote, rootDir + "/" +
                    // launcherZipFile.
                    string zipPath = rootDir + "/launcher.zip";
                    string extractPath = rootDir + "/launcher/";

                    if (Directory.Exists(extractPath))
                    {
                        debug("Deleting launcher folder.");
                        // The folder is deleted recursively so that files missing from the new zip
                        // do not survive into the new install.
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
            catch (WebException E)
            {
                debug("Error1: " + E.StackTrace);
                debug("Can't connect to " + launcherZipUrl);
                LauncherReady();
                if (debugFlag)
                {
                    Console.ReadLine();
                }
            }
            catch (Exception e)
            {
                debug("Error2: " + e.StackTrace);
                LauncherReady();
                if (debugFlag)
                {
                    Console.ReadLine();
                }
            }
            
        }

        /// <summary>
        /// Starts the launcher. With write access it runs normally. Without it, the client and
        /// console ver files are compared with the server's, and any difference starts the launcher
        /// elevated so it can write the updates; when both match it runs normally.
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
        /// Returns true only when the local file text exactly equals the remote text, so whitespace
        /// or line-ending differences count as a mismatch. A failed remote read leaves "1.0" and a
        /// missing local file leaves "0.0", so both failing gives "0.0" against "1.0", which is
        /// false.
        /// </summary>
        private static bool sameVersions(string remoteVersionPath, string localVersionPath)
        {
            debug("Check version " + localVersionPath + " vs " + remoteVersionPath);
            string newestVersion = "1.0";
            string currentVersion = "0.0";
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("user-agent", userAgentString);
                    using (StreamReader reader = new StreamReader(client.OpenRead(remoteVersionPath)))
                    {
                        newestVersion = reader.ReadToEnd();
                    }
                    client.Dispose();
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
        /// Starts the launcher without elevation when the client ver text matches the server's or
        /// the root folder is writable. The writability check runs only when the versions differ,
        /// because || stops at the first true operand.
        /// </summary>
        private static void CheckClientVersionArch()
        {
            debug("Check client version.");
            string newestVersion = "1.0";
            string currentVersion = "0.0";
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("user-agent", userAgentString);
                    using (StreamReader reader = new StreamReader(client.OpenRead(clientUrl + "ver")))
                    {
                        newestVersion = reader.ReadToEnd();
                    }
                    client.Dispose();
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
        /// In debug it waits for ENTER before starting the process; both branches start it with an
        /// empty argument string.
        /// </summary>
        private static void StartApp(string exePath, bool adminRights)
        {
            
            if (debugFlag)
            {
                debug("Start app? [ENTER]");
                Console.ReadLine();
                StartApp(exePath, adminRights, "");
            } else
            {
                StartApp(exePath, adminRights, "");
            }            
        }

        /// <summary>
        /// Starts exePath without waiting, so the caller returns and this console can exit while
        /// the child runs. For elevation the "runas" verb requires UseShellExecute to be true. A
        /// Win32Exception with code 1223 only writes to the console; any other failure shows a
        /// "Can't find" message box naming the path.
        /// </summary>
        private static void StartApp(string exePath, bool adminRights, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(exePath);
            startInfo.Arguments = arguments;
            if (adminRights)
            {
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
            }
            try
            {
                Process.Start(startInfo);
            } catch (System.ComponentModel.Win32Exception ex)
            {
                if (ex.NativeErrorCode == 1223)
                {
                    Console.Write("Why you no select Yes?");
                }
                else
                {
                    MessageBox.Show("Can't find: " + exePath, "Network Problem", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            } catch (Exception e)
            {
                MessageBox.Show("Can't find: " + exePath, "Network Problem", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }            
        }

        private static void FatalError()
        {
            MessageBox.Show("Can't connect to the server. Please check your internet connection.", "Network Problem", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Turns the assembly's CodeBase file URI into a local folder: the escaped path is
        /// unescaped, so "%20" becomes a space, and the directory part is returned.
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
        /// Checks write access by creating a randomly named file with a 1-byte buffer and
        /// DeleteOnClose. The empty using block closes it at once, so the file is removed again.
        /// Any failure returns false, or is rethrown when throwIfFails is set.
        /// </summary>
        public static bool IsDirectoryWritable2(string dirPath, bool throwIfFails = false)
        {
            
                try
                {
                debug("Is directory is writable?");
                using (File.Create(Path.Combine(dirPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                    {}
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
        /// Decides writability from the folder's attributes and access rules, not by writing. The
        /// ReadOnly attribute returns false. Then any Deny rule granting WriteData to the current
        /// user's SID or one of its groups returns false, so a deny wins over any allow. Otherwise
        /// the result is true only if some Allow rule grants WriteData to that user or a group.
        /// Explicit and inherited rules are both included. File.GetAttributes throws if the path
        /// does not exist.
        /// </summary>
        public static bool IsDirectoryWritable(string fileName)
        {
            debug("Is Writable?");
            FileAttributes fileAttributes = File.GetAttributes(fileName);
            if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) return false;
            
            AuthorizationRuleCollection rules = File.GetAccessControl(fileName).GetAccessRules(true, true, typeof(SecurityIdentifier));
            IdentityReferenceCollection groups = WindowsIdentity.GetCurrent().Groups;
            string sidCurrentUser = WindowsIdentity.GetCurrent().User.Value;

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
            if (debugFlag)
            {
                Console.WriteLine(msg);
            }

            if (debugLog)
            {
                // The file is opened and closed for each message, so every line is on disk before
                // the next step runs; rootDir is already set whenever debugLog is true.
                System.IO.StreamWriter file = System.IO.File.AppendText(rootDir + "\\debugLog");
                file.WriteLine(msg);
                file.Close();
            }
        }
    }
}
