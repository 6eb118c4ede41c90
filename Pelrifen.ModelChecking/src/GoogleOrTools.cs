/*
 * Makes sure the managed OR-Tools assembly and the native runtime for the current 64-bit platform
 * sit beside the executing assembly, and downloads and unpacks a platform-specific ZIP when they
 * are missing. The overload taking an OperationState adapts progress and messages to the callback
 * overload, which does the work. That work runs in order: check for a 64-bit process, choose the
 * file set for the OS, delete files belonging to other platforms, return early if both files
 * exist, then download, unpack and check again. Failures inside its try block are reported through
 * the error callback and turn into a false result instead of an exception.
 */
using System;
using Pelrifen.Modularity;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// Class allowing to download Google OR Tools.
    /// </summary>
    public static class GoogleOrTools
    {
        /// <summary>
        /// Both this file and the platform's native file must be present for an installation to
        /// count as complete.
        /// </summary>
        private const string ManagedRuntimeFile = "Google.OrTools.dll";
        private const string NativeRuntimeFileLinux64 = "libGoogle.OrTools.runtime.linux-x64.so";
        private const string NativeRuntimeFileMacOs64 = "libGoogle.OrTools.runtime.osx-x64.dylib";
        private const string NativeRuntimeFileWindows64 = "Google.OrTools.runtime.win-x64.dll";

        private const string DownloadUrlLinux64 = "https://www.solver-downloads.example/Downloads/Google.OrTools/linux-x64.zip";
        private const string DownloadUrlMacOs64 = "https://www.solver-downloads.example/Downloads/Google.OrTools/osx-x64.zip";
        private const string DownloadUrlWindows64 = "https://www.solver-downloads.example/Downloads/Google.OrTools/win-x64.zip";

        /// <summary>
        /// Downloads Google OR Tools if not present.
        /// </summary>
        /// <param name="componentName">Description of component that requested to download Google OR Tools, or null if not relevant.</param>
        /// <param name="operationState">UI state to be converted into progress bar.</param>
        /// <param name="leh">Location error handler for error messages.</param>
        /// <returns>True in case of success.</returns>
        public static bool Install(string componentName, OperationState operationState, LocationErrorHandler leh)
        {
            try
            {
                // Info and error messages go to the handler with an empty location, and success
                // messages are dropped.
                bool success = Install(componentName,
                    status => operationState.Status = status,
                    infoMessage => leh(string.Empty, infoMessage, Severity.Info),
                    errorMessage => leh(string.Empty, errorMessage, Severity.Error),
                    successMessage => { });
                if (success)
                {
                    // Progress is only pushed to full on success; a failed install leaves it where
                    // it was.
                    operationState.Progress = 1;
                }
                return success;
            }
            finally
            {
                // Runs even if the inner Install throws, so the operation state is always marked
                // completed.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Downloads Google OR Tools if not present.
        /// </summary>
        /// <param name="componentName">Description of component that requested to download Google OR Tools, or null if not relevant.</param>
        /// <param name="setStatus">Display method for downloading status.</param>
        /// <param name="infoMessage">Display method for info messages.</param>
        /// <param name="errorMessage">Display method for error messages.</param>
        /// <param name="successMessage">Display method for success messages.</param>
        /// <returns>True in case of success.</returns>
        public static bool Install(string componentName, Action<string> setStatus, Action<string> infoMessage, Action<string> errorMessage, Action<string> successMessage)
        {
            // For example, "solver" gives " for solver", which is appended to every status and
            // message below.
            string forComponent = componentName == null ? string.Empty : " for " + componentName;
            setStatus("Checking for presence of Google OR Tools" + forComponent + "...");

            string platformDescription;
            string correctNativeFile;
            string[] incorrectNativeFiles;
            string downloadUrl;

            try
            {
                if (!Environment.Is64BitProcess)
                {
                    // The first letter of componentName is upper-cased so the name can start the
                    // sentence. An empty componentName makes componentName[0] throw, and the catch
                    // below reports the generic failure.
                    errorMessage(componentName == null ? "Google OR Tools are only supported on 64-bit systems." : char.ToUpperInvariant(componentName[0]) + componentName.Substring(1) + " with Google OR Tools is only supported on 64-bit systems.");
                    return false;
                }

                switch (Utilities.GetOperatingSystem())
                {
                    case OperatingSystem.Linux64:
                        platformDescription = "64-bit Linux";
                        correctNativeFile = NativeRuntimeFileLinux64;
                        incorrectNativeFiles = new string[] { NativeRuntimeFileMacOs64, NativeRuntimeFileWindows64 };
                        downloadUrl = DownloadUrlLinux64;
                        break;
                    case OperatingSystem.MacOS64:
                        platformDescription = "64-bit macOS";
                        correctNativeFile = NativeRuntimeFileMacOs64;
                        incorrectNativeFiles = new string[] { NativeRuntimeFileLinux64, NativeRuntimeFileWindows64 };
                        downloadUrl = DownloadUrlMacOs64;
                        break;
                    case OperatingSystem.Windows64:
                        platformDescription = "64-bit Windows";
                        correctNativeFile = NativeRuntimeFileWindows64;
                        incorrectNativeFiles = new string[] { NativeRuntimeFileLinux64, NativeRuntimeFileMacOs64 };
                        downloadUrl = DownloadUrlWindows64;
                        break;
                    default:
                        errorMessage("Error detecting operating system in order to download the correct version of Google OR Tools" + forComponent + ".");
                        return false;
                }

                // Files are installed in the folder of the assembly containing this class, not in
                // the current working directory.
                string installationFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Delete any runtime files for other platforms
                foreach (string incorrectNativeFile in incorrectNativeFiles)
                {
                    string path = Path.Combine(installationFolder, incorrectNativeFile);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        // When a file for another platform is found, the managed assembly is
                        // removed too. The presence check below then fails, and a fresh download
                        // for this platform replaces it.
                        path = Path.Combine(installationFolder, ManagedRuntimeFile);
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                    }
                }

                // Check if already present
                if (File.Exists(Path.Combine(installationFolder, ManagedRuntimeFile)) && File.Exists(Path.Combine(installationFolder, correctNativeFile)))
                {
                    successMessage("Google OR Tools" + forComponent + " are already installed (platform-specific binaries for " + platformDescription + ").");
                    return true;
                }

                var stopwatch = Stopwatch.StartNew();
                setStatus("Downloading Google OR Tools" + forComponent + "...");
                // .Result blocks until the download stream is available. Network errors surface
                // wrapped in an AggregateException and end up in the catch below.
                using (var httpClient = new HttpClient())
                using (var downloadStream = httpClient.GetStreamAsync(downloadUrl).Result)
                using (var archive = new ZipArchive(downloadStream, ZipArchiveMode.Read, false))
                {
                    setStatus("Unpacking Google OR Tools" + forComponent + "...");

                    string baseFolder = Path.GetFullPath(installationFolder);
                    // The prefix always ends in a separator, so a sibling folder such as
                    // "/app-old" does not pass the check for the base "/app".
                    string basePrefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? baseFolder : baseFolder + Path.DirectorySeparatorChar;

                    // Unpack the ZIP file into the installation folder
                    foreach (var entry in archive.Entries)
                    {
                        // GetFullPath resolves "..", so an entry like "../x.dll" resolves outside
                        // the base folder and is rejected by the prefix check.
                        var path = Path.GetFullPath(Path.Combine(baseFolder, entry.FullName));
                        if (!path.StartsWith(basePrefix, StringComparison.Ordinal))
                        {
                            // The exception aborts unpacking partway through. Files already
                            // extracted stay on disk, and the catch reports the generic failure.
                            throw new InvalidDataException("Archive entry '" + entry.FullName + "' is outside the installation folder.");
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // Entries with an empty Name are directory entries (their full name ends
                        // in a slash), so only the directory is created for them.
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            using (var stream = entry.Open())
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(path));
                                // File.Create overwrites any existing file of the same name.
                                using (var fileStream = File.Create(path))
                                {
                                    stream.CopyTo(fileStream);
                                }
                            }
                        }
                    }
                }
                stopwatch.Stop();

                // Checked again because a successful download does not prove the archive held both
                // expected files.
                if (File.Exists(Path.Combine(installationFolder, ManagedRuntimeFile)) && File.Exists(Path.Combine(installationFolder, correctNativeFile)))
                {
                    // The elapsed time is rounded to the nearest second: 2499 ms gives 2999 / 1000
                    // = 2 and 2500 ms gives 3. A narrow no-break space separates the number from
                    // the unit.
                    infoMessage("Downloaded and installed Google OR Tools" + forComponent + " in " + ((stopwatch.ElapsedMilliseconds + 500) / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\u202Fs.");
                }
                else
                {
                    errorMessage("Could not download and install Google OR Tools" + forComponent + ".");
                    return false;
                }
            }
            catch
            {
                // Any exception above, from deleting files, the download, the ZIP reader or the
                // file writes, ends here with this single message and no detail.
                errorMessage("Could not download and install Google OR Tools" + forComponent + ".");
                return false;
            }

            // Reached only after the re-check confirmed both files were installed.
            return true;
        }
    }
}
