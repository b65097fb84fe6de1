/*
 * Installs whatever it finds beside its own executable: a top-level install.cmd, then install.cmd
 * scripts in the DCHU and Fusion subfolders, then an appx or msix package that dism provisions.
 * Main sets the order of stages, and a successful top-level script makes every later stage be
 * skipped with a warning. TryExecuteCmd and TryExecuteDism each start a hidden child process, wait
 * for it and turn its exit code into a bool, and the child's output goes to a log file named for
 * its component. Logger appends timestamped lines to these log files and derives their names, and
 * Main returns 0 or a stage-specific code above ERROR_BASE.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Reflection;


namespace InstallCmdWrapper
{
    /// <summary>
    /// These values pick the log file suffix through Logger.GetFileName; COMMON, being empty,
    /// selects the base log file with no suffix.
    /// </summary>
    static class Component
    {
        public const string COMMON = "";
        public const string INSTALLCMD = "InstallCmd";
        public const string APPX = "Appx";
    }

    static class Logger
    {
        /// <summary>
        /// GetFileName fills {0} with either nothing or "-Name", and the result has no directory
        /// part, so it resolves against the current working directory.
        /// </summary>
        private const string LOG_FILE_BASE = "InstallCmdWrapper{0}.log";
        private const string LOG_TIMESTAMP = "yyyy/MM/dd HH:mm:ss.fff";

        /// <summary>
        /// Writes the line to the console unless it is Verbose, and to the common log file at every
        /// level.
        /// </summary>
        public static void Log(Level level, string message)
        {
            string timeStamp = DateTime.Now.ToString(LOG_TIMESTAMP);
            string log = timeStamp + "|" + level.ToString() + "|" + message;

            if (level != Level.Verbose)
            {
                Console.WriteLine(log);
            }

            try
            {
                // Every call opens, appends and closes the file, and any I/O failure is swallowed,
                // so a locked or read-only log only loses the line.
                File.AppendAllLines(GetFileName(Component.COMMON), new string[] { log });
            }
            catch (Exception)
            {
                //
                // Logging must not break base operation
                //
            }
        }

        /// <summary>
        /// Unlike the overload above, this writes only to the component's own log file and never to
        /// the console, whatever the level.
        /// </summary>
        public static void Log(Level level, string component, string message)
        {
            string timeStamp = DateTime.Now.ToString(LOG_TIMESTAMP);
            string log = timeStamp + "|" + level.ToString() + "|" + message;

            try
            {
                File.AppendAllLines(GetFileName(component), new string[] { log });
            }
            catch (Exception)
            {
                //
                // Logging must not break base operation
                //
            }
        }

        /// <summary>
        /// Worked cases: null or "" gives "InstallCmdWrapper.log", "-X" is kept as is, and "Appx"
        /// gets a dash to give "InstallCmdWrapper-Appx.log".
        /// </summary>
        public static string GetFileName(string component)
        {
            string compName;

            if (string.IsNullOrEmpty(component))
            {
                compName = "";
            }
            else if (component.StartsWith("-"))
            {
                compName = component;
            }
            else
            {
                compName = "-" + component;
            }

            return string.Format(LOG_FILE_BASE, compName);
        }

        public enum Level
        {
            Verbose,
            Info,
            Warning,
            Error
        };
    }

    class Program
    {
        /// <summary>
        /// Stage failures add an offset to this base: +20 for a failed subfolder script, +30 for
        /// failed package provisioning, +100 when nothing installable was found.
        /// </summary>
        const int ERROR_BASE = 0x2537;//9527

        static int Main()
        {
            bool cmdExecuted = false;
            bool driverInstalled = false;
            bool uwpInstalled = false;
            // CodeBase is a file URI, so it is turned into a local path to get a plain directory
            // path.
            string currentDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

            //
            // Try install.cmd at top level
            //
            if (File.Exists(Path.Combine(currentDir, "install.cmd")))
            {
                //
                // Execute
                //
                var process = Process.Start(Path.Combine(currentDir, "install.cmd"));
                // Waits with no timeout, so a script that never ends blocks the wrapper.
                process.WaitForExit();

                if (process.ExitCode == 0)
                {
                    cmdExecuted = true;
                }
                else
                {
                    // A failing top-level script's exit code is passed straight through as the
                    // wrapper's own exit code, and no later stage runs.
                    return process.ExitCode;
                }
            }

            // Subfolders are tried in this fixed order, and both run when both contain a script.
            foreach (string subDir in new string[] { "DCHU", "Fusion" })
            {
                string cmdPath = currentDir + @"\" + subDir + @"\install.cmd";
                if (File.Exists(cmdPath))
                {
                    // A successful top-level script suppresses the subfolder scripts, which are
                    // logged and skipped rather than run a second time.
                    if (cmdExecuted)
                    {
                        Logger.Log(Logger.Level.Warning, "Skip installing " + subDir + " driver (install.cmd already executed)");
                        continue;
                    }

                    //
                    // Execute
                    //
                    if (TryExecuteCmd(cmdPath, subDir) == false)
                    {
                        // The first failing subfolder script ends the run, so a later subfolder
                        // and the package stage are not attempted.
                        return ERROR_BASE + 20;//9547
                    }
                    else
                    {
                        driverInstalled = true;
                    }
                }
            }

            //
            // Try APPX
            //
            if (IsUWPExist())
            {
                // The same rule as the subfolder scripts: after a successful top-level script the
                // package is only reported, not provisioned.
                if (cmdExecuted)
                {
                    Logger.Log(Logger.Level.Warning, "Skip installing UWP application (install.cmd already executed)");
                }
                else
                {
                    //
                    // Execute
                    //
                    if (TryInstallAppx() == false)
                    {
                        return ERROR_BASE + 30;//9557
                    }
                    else
                    {
                        uwpInstalled = true;
                    }
                }
            }

            // Only reached with no failure, so 9627 means no stage found anything to run.
            if (cmdExecuted == false && driverInstalled == false && uwpInstalled == false)
            {
                Logger.Log(Logger.Level.Error, "Unable to locate anything for installation");
                return ERROR_BASE + 100;//9627
            }

            return 0;
        }

        static bool TryExecuteCmd(string cmdPath, string component)
        {
            Logger.Log(Logger.Level.Info, "Attempt to execute " + cmdPath + "...");
            Logger.Log(Logger.Level.Info, component, "Attempt to execute " + cmdPath + "...");

            // The script's output is appended to this same relative file name that Logger.Log
            // writes the component's entries to.
            string fileName = Logger.GetFileName(component);
            // Example: for C:\pkg\DCHU\install.cmd with component "DCHU" the arguments become /c
            // "C:\pkg\DCHU\install.cmd" >> InstallCmdWrapper-DCHU.log 2>&1, so both stdout and
            // stderr land in the component log.
            var processInfo = new ProcessStartInfo
            {
                FileName = @"C:\Windows\System32\cmd.exe",
                Arguments = "/c \"" + cmdPath + "\" >> " + fileName + " 2>&1",
                CreateNoWindow = true,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            try
            {
                // If the process cannot be started, the exception goes to the catch below and is
                // reported as failure instead of escaping Main.
                using (var process = Process.Start(processInfo))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        Logger.Log(Logger.Level.Error, string.Format("Failed, exit code: {0}", process.ExitCode));
                        Logger.Log(Logger.Level.Error, "Refer to " + fileName + " for more info");
                    }
                    else
                    {
                        Logger.Log(Logger.Level.Info, "Completed");
                    }

                    // Only exit code 0 counts as success; any other value, including a negative
                    // one, returns false.
                    return process.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.Level.Error, "Failed, error: " + e.Message);
                Logger.Log(Logger.Level.Error, "Refer to " + fileName + " for more info");
                return false;
            }
        }

        /// <summary>
        /// Searches the whole tree below the executable's folder, so a package in any subfolder
        /// counts; it checks only .appxbundle, .msixbundle and .appx, the same patterns
        /// TryInstallAppx uses to choose its package.
        /// </summary>
        static bool IsUWPExist()
        {
            string currentDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

            var appxBundleFiles = Directory.GetFiles(currentDir, "*.appxbundle", SearchOption.AllDirectories);
            var msixBundleFiles = Directory.GetFiles(currentDir, "*.msixbundle", SearchOption.AllDirectories);
            var appxFiles = Directory.GetFiles(currentDir, "*.appx", SearchOption.AllDirectories);

            return (appxBundleFiles.Length != 0 || msixBundleFiles.Length != 0 || appxFiles.Length != 0);
        }

        static bool TryInstallAppx()
        {
            string currentDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

            var appxBundleFiles = Directory.GetFiles(currentDir, "*.appxbundle", SearchOption.AllDirectories);
            // An .appxbundle is preferred, and .msixbundle files are looked for only when no
            // .appxbundle exists.
            if (appxBundleFiles.Length == 0)
            {
                appxBundleFiles = Directory.GetFiles(currentDir, "*.msixbundle", SearchOption.AllDirectories);
            }

            var appxFiles = Directory.GetFiles(currentDir, "*.appx", SearchOption.AllDirectories);

            // Any .xml file anywhere in the tree qualifies, and the first one returned is passed
            // to dism as the license.
            var xmlFiles = Directory.GetFiles(currentDir, "*.xml", SearchOption.AllDirectories);

            // The license check comes before choosing a package, so a missing .xml fails the stage
            // even when packages exist.
            if (xmlFiles.Length == 0)
            {
                Logger.Log(Logger.Level.Error, "No license files found");
                return false;
            }

            // Example: with one bundle and two .appx files, the bundle is the main package and
            // both .appx files become dependencies; with no bundle, the first .appx is the package
            // and no dependencies are passed.
            string destAppx = appxBundleFiles.Length != 0 ? appxBundleFiles[0] : appxFiles[0];
            string[] dependenciesAppx = (appxBundleFiles.Length != 0) ? appxFiles : null;

            Logger.Log(Logger.Level.Info, "Attempt to provision " + destAppx + "...");

            //
            // * The following does not support {} wrapped dependency path list, instead dependency paths
            //   are made separately with no wrapping {}.
            // * The semicolon separation is not supported either.
            //
            var cmd = new StringBuilder();
            // /Online targets the running Windows installation.
            cmd.Append("/Online /Add-ProvisionedAppxPackage ");
            cmd.AppendFormat(" /PackagePath:\"{0}\"", destAppx);
            cmd.AppendFormat(" /LicensePath:\"{0}\"", xmlFiles[0]);
            if (dependenciesAppx != null)
            {
                foreach (var dependency in dependenciesAppx)
                {
                    cmd.AppendFormat(" /dependencypackagepath:\"{0}\"", dependency);
                }
            }

            if (TryExecuteDism(cmd.ToString()) == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The arguments are passed to dism.exe. A nonzero exit or a failure to start returns
        /// false.
        /// </summary>
        static bool TryExecuteDism(string arguments)
        {
            // Verbose keeps the full dism command line off the console while still recording it in
            // both the common and Appx log files.
            Logger.Log(Logger.Level.Verbose, "Attempt to execute " + arguments + "...");
            Logger.Log(Logger.Level.Verbose, Component.APPX, "Attempt to execute " + arguments + "...");

            string fileName = Logger.GetFileName(Component.APPX);
            // /LogPath points dism's own log at the Appx component file, so dism's log entries and
            // the wrapper's entries for this stage are written to the same file name.
            var processInfo = new ProcessStartInfo
            {
                FileName = "dism.exe",
                Arguments = arguments + " /LogPath:" + fileName,
                CreateNoWindow = true,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            try
            {
                using (var process = Process.Start(processInfo))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        Logger.Log(Logger.Level.Error, string.Format("Failed, exit code: {0}", process.ExitCode));
                        Logger.Log(Logger.Level.Error, "Refer to " + fileName + " for more info");
                    }
                    else
                    {
                        Logger.Log(Logger.Level.Info, "Completed");
                    }

                    // As with scripts, success is strictly exit code 0.
                    return process.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.Level.Error, "Failed, error: " + e.Message);
                Logger.Log(Logger.Level.Error, "Refer to " + fileName + " for more info");
                return false;
            }
        }
    }
}
