/*
 * Finds, reads, writes and deletes files under two roots that both end in the SA3 folder: a
 * machine-wide global root and a per-user local root. The static constructor sets both roots once.
 * Reads prefer the global copy and fall back to the local one. Writes always go to the global root
 * and first remove any local copy, while deletes clear both roots. Each file operation holds a
 * named mutex whose name is only the bare file name, so any processes touching files with the same
 * name share one lock. On Windows, folders and files that are created get an Allow rule for the
 * world SID, and a marker file in the logs folder turns logging off.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal static class FileHelper
    {
        /// <summary>
        /// Name of the environment variable that can override the global root; it is used only when
        /// it names an existing directory.
        /// </summary>
        public static readonly string SA3_LIC_PATH = "SA3_LIC_PATH";
        public static readonly string SA3_FOLDER = "SA3";
        public static readonly string SA3_TOOL_UI = "sa3client-ui.exe";

        /// <summary>
        /// Both roots are assigned only in the static constructor; the empty initializers let the
        /// constructor test RootPathGlobal for emptiness before choosing a default.
        /// </summary>
        public static readonly string RootPathLocal = string.Empty;
        public static readonly string RootPathGlobal = string.Empty;
        public static readonly string ProductsFolder = "products";
        public static readonly string LogFolder = "logs";
        public static readonly string LogDisableFile = ".disable";
        public static readonly string ConfigFolder = ".config";
        public static readonly string WinUIFolder = "Desktop";

        /// <summary>
        /// InstanceFile and ProductDataFile have the same name; they differ only by the folder they
        /// are combined with (ConfigFolder versus a product folder).
        /// </summary>
        public static readonly string InstanceFile = ".data";
        public static readonly string ProductInfoFile = ".info";
        public static readonly string ProductDataFile = ".data";
        public static readonly string ProductTokenFile = ".token";

        /// <summary>
        /// Appended to a license's base name to form its file name; ProductManager searches for "*"
        /// plus this suffix.
        /// </summary>
        public static readonly string LicenseDataFileSuffix = ".license";

        static FileHelper()
        {
            var envRootPathGlobal = Environment.GetEnvironmentVariable(SA3_LIC_PATH);
            if (!string.IsNullOrEmpty(envRootPathGlobal))
            {
                // A variable that names a missing directory is ignored, so RootPathGlobal stays
                // empty and the default below applies.
                if (Directory.Exists(envRootPathGlobal))
                    RootPathGlobal = envRootPathGlobal;
            }

            if (string.IsNullOrEmpty(RootPathGlobal))
            {
                // On non-Windows platforms the default global root uses LocalApplicationData, the
                // same base as the local root, so both roots become equal; the RootPathLocal !=
                // RootPathGlobal checks elsewhere then skip duplicate work.
                var globalEnv = Environment.OSVersion.Platform == PlatformID.Win32NT ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData;
                RootPathGlobal = Path.Combine(Environment.GetFolderPath(globalEnv), SA3_FOLDER);
            }

            RootPathLocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SA3_FOLDER);
        }

        /// <summary>
        /// Returns the text of dir/fileName from the global root if it exists there, otherwise from
        /// the local root, otherwise an empty string; a missing file and an empty file give the
        /// same result.
        /// </summary>
        public static string ReadFile(string dir, string fileName)
        {
            var actualPath = string.Empty;

            var globalPath = Path.Combine(RootPathGlobal, dir, fileName);
            if (File.Exists(globalPath))
                actualPath = globalPath;
            else
            {
                var localPath = Path.Combine(RootPathLocal, dir, fileName);
                if (File.Exists(localPath))
                    actualPath = localPath;
            }

            if (!string.IsNullOrEmpty(actualPath))
            {
                // The lock is named by the file name, not the full path, so reads of the same file
                // name in different product folders wait on one another; WaitOne waits up to five
                // seconds.
                var mutex = new Mutex(false, fileName);
                mutex.WaitOne(5000);

                try
                {
                    return File.ReadAllText(actualPath);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// True when the file exists under either root, whichever ReadFile would pick.
        /// </summary>
        public static bool HasFile(string dir, string fileName)
        {
            return File.Exists(Path.Combine(RootPathLocal, dir, fileName)) ||
                File.Exists(Path.Combine(RootPathGlobal, dir, fileName));
        }

        /// <summary>
        /// Null content is ignored. The file is written only under the global root, and a local
        /// copy is deleted first so the two roots do not hold different versions of the file.
        /// </summary>
        public static void WriteFile(string dir, string fileName, string content)
        {
            if (content == null)
                return;

            var mutex = new Mutex(false, fileName);
            // When the roots coincide, the local file is the target file itself, so the deletion
            // is skipped.
            if (RootPathLocal != RootPathGlobal)
            {
                var localRoot = Path.Combine(RootPathLocal, dir);
                var localFile = Path.Combine(localRoot, fileName);
                if (File.Exists(localFile))
                {
                    mutex.WaitOne(5000);

                    try
                    {
                        File.Delete(localFile);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }

            // Leading and trailing whitespace is never stored.
            content = content.Trim();

            // create folder
            if (!Directory.Exists(RootPathGlobal))
            {
                // Permissions are applied only to a folder this method creates; existing folders
                // keep their access rules.
                Directory.CreateDirectory(RootPathGlobal);
                SetFolderPermission(RootPathGlobal);
            }

            dir = Path.Combine(RootPathGlobal, dir);

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                SetFolderPermission(dir);
            }

            // create file
            mutex.WaitOne(5000);

            try
            {
                var hostFile = Path.Combine(dir, fileName);
                File.WriteAllText(hostFile, content);
                // The world rule is added to the file's access list again on every write.
                SetFilePermission(hostFile);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Removes the file from the local root and then from the global root; the path comparison
        /// prevents a second delete of the same path when the roots are equal.
        /// </summary>
        public static void DeleteFile(string dir, string fileName)
        {
            var localPath = Path.Combine(RootPathLocal, dir, fileName);
            if (File.Exists(localPath))
            {
                var mutex = new Mutex(false, fileName);
                mutex.WaitOne(5000);

                try
                {
                    File.Delete(localPath);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }

            var globalPath = Path.Combine(RootPathGlobal, dir, fileName);
            if (globalPath != localPath && File.Exists(globalPath))
            {
                var mutex = new Mutex(false, fileName);
                mutex.WaitOne(5000);

                try
                {
                    File.Delete(globalPath);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// On Windows only, adds an Allow rule giving the world SID full control to the file's
        /// existing access list; on other platforms nothing is changed.
        /// </summary>
        public static void SetFilePermission(string file)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                FileInfo infoFile = new FileInfo(file);
                FileSecurity securityFile = infoFile.GetAccessControl();
                securityFile.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
                infoFile.SetAccessControl(securityFile);
            }
        }

        public static void SetFolderPermission(string folder)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                DirectoryInfo infoFile = new DirectoryInfo(folder);
                DirectorySecurity securityFile = infoFile.GetAccessControl();
                // ContainerInherit and ObjectInherit with NoPropagateInherit make the rule apply
                // to the folder's direct child files and subfolders, but not to deeper levels.
                securityFile.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                infoFile.SetAccessControl(securityFile);
            }
        }

        /// <summary>
        /// Returns the logs path only when the folder exists and holds no ".disable" marker; an
        /// empty string means logging is off, so logging stays off until the folder exists.
        /// </summary>
        public static string GetLogFolder()
        {
            string path = Path.Combine(RootPathGlobal, LogFolder);
            string flag = Path.Combine(path, LogDisableFile);
            if (!Directory.Exists(path) || File.Exists(flag))
                return string.Empty;

            return path;
        }

        /// <summary>
        /// Creates the logs folder if needed and removes the marker, which makes GetLogFolder
        /// return the path.
        /// </summary>
        public static void EnableLog()
        {
            var path = Path.Combine(RootPathGlobal, LogFolder);
            var flag = Path.Combine(path, LogDisableFile);

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                SetFolderPermission(path);
            }

            if (File.Exists(flag))
                File.Delete(flag);
        }

        /// <summary>
        /// Writes the empty marker only when the logs folder exists; without the folder,
        /// GetLogFolder already reports logging as off.
        /// </summary>
        public static void DisableLog()
        {
            string path = Path.Combine(RootPathGlobal, LogFolder);
            string flag = Path.Combine(path, LogDisableFile);

            if (!Directory.Exists(path))
                return;

            if (!File.Exists(flag))
            {
                File.WriteAllText(flag, string.Empty);
                SetFilePermission(flag);
            }
        }
    }
}
