// Stand-in for the Microsoft.Dism managed DISM API, whose host, Windows' DISM servicing stack,
// these machines lack. It does the image work for real by running wimlib-imagex (Debian package
// wimtools), and records its mounts in a small registry file under the temp folder, so that
// another process (the dism.exe stand-in) sees them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Dism
{
    public static class DismApi
    {
        #region Fields

        private const string WIMLIB_IMAGEX = "wimlib-imagex";

        private static readonly string MountRegistryPath =
            Path.Combine(Path.GetTempPath(), "Microsoft.Dism.StandIn", "mounts.txt");

        private static bool s_initialized;

        #endregion Fields

        #region Methods

        /// <summary>
        /// logLevel is ignored and only a flag is set, unlike Microsoft.Dism, which passes the
        /// level to DISM's native initialization so that DISM logs at that level.
        /// </summary>
        public static void Initialize(DismLogLevel logLevel)
        {
            s_initialized = true;
        }

        public static void Shutdown()
        {
            s_initialized = false;
        }

        /// <summary>
        /// One entry per image in the file, read from "wimlib-imagex info"; throws IOException when
        /// the file is no image.
        /// </summary>
        public static List<DismImageInfo> GetImageInfo(string imageFilePath)
        {
            CheckInitialized();

            var infos = new List<DismImageInfo>();
            var fields = new Dictionary<string, string>();
            int bootIndex = 0;

            // The header comes first; each "Index" line starts the fields of the next image.
            foreach (string line in RunWimlib(null, "info", imageFilePath).Split('\n'))
            {
                int separator = line.IndexOf(':');
                if (separator < 0)
                {
                    continue;
                }

                string key = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();
                if (key == "Boot Index")
                {
                    bootIndex = int.Parse(value, CultureInfo.InvariantCulture);
                }
                else if (key == "Index")
                {
                    fields = new Dictionary<string, string>();
                    infos.Add(new DismImageInfo { CustomizedInfo = new DismWimCustomizedInfo() });
                }

                fields[key] = value;
                if (infos.Count > 0)
                {
                    ReadImageField(infos[infos.Count - 1], fields, key, value);
                }
            }

            foreach (var info in infos)
            {
                info.Bootable = info.ImageIndex == bootIndex
                    ? DismImageBootable.ImageBootableYes
                    : DismImageBootable.ImageBootableNo;
            }

            return infos;
        }

        /// <summary>
        /// Extracts image imageIndex into mountPath, which must exist and be empty, and records the
        /// mount.
        /// </summary>
        public static void MountImage(string imageFilePath, string mountPath, int imageIndex, bool readOnly)
        {
            CheckInitialized();

            string folder = FullPath(mountPath);
            if (!Directory.Exists(folder) || Directory.EnumerateFileSystemEntries(folder).Any())
            {
                throw new IOException(string.Format("The mount folder {0} must exist and be empty.", folder));
            }

            string imageFile = Path.GetFullPath(imageFilePath);
            // Copies the image's files out with wimlib-imagex apply, unlike Microsoft.Dism, which
            // mounts the image in place. The folder therefore holds a full copy, and a commit
            // later rebuilds the image from it.
            RunWimlib(null, "apply", imageFile, imageIndex.ToString(CultureInfo.InvariantCulture), folder);

            var mounts = ReadMounts();
            mounts.Add(new DismMountedImageInfo
            {
                MountPath = folder,
                ImageFilePath = imageFile,
                ImageIndex = imageIndex,
                MountMode = readOnly ? DismMountMode.ReadOnly : DismMountMode.ReadWrite
            });
            WriteMounts(mounts);
        }

        /// <summary>
        /// With commitChanges on a read-write mount, writes the folder back into its image; then
        /// empties the folder and drops the record. Throws for a folder that is not mounted.
        /// </summary>
        public static void UnmountImage(string mountPath, bool commitChanges)
        {
            CheckInitialized();

            var mounts = ReadMounts();
            var mount = FindMount(mounts, mountPath);

            if (commitChanges && mount.MountMode == DismMountMode.ReadWrite)
            {
                string commands = string.Format("delete --force --recursive /\nadd \"{0}\" /\n", mount.MountPath);
                RunWimlib(commands, "update", mount.ImageFilePath,
                          mount.ImageIndex.ToString(CultureInfo.InvariantCulture));
            }

            if (Directory.Exists(mount.MountPath))
            {
                var folder = new DirectoryInfo(mount.MountPath);
                foreach (var file in folder.GetFiles())
                {
                    file.Delete();
                }
                foreach (var subfolder in folder.GetDirectories())
                {
                    subfolder.Delete(true);
                }
            }

            mounts.Remove(mount);
            WriteMounts(mounts);
        }

        /// <summary>
        /// Opens a session over the image mounted at mountPath; throws for a folder that is not
        /// mounted.
        /// </summary>
        public static DismSession OpenOfflineSession(string mountPath)
        {
            CheckInitialized();

            return new DismSession(FindMount(ReadMounts(), mountPath));
        }

        public static void CloseSession(DismSession session)
        {
            CheckInitialized();

            session.IsClosed = true;
        }

        /// <summary>
        /// Copies the .inf file into the image's Windows\INF folder.
        /// </summary>
        public static void AddDriver(DismSession session, string driverPath, bool forceUnsigned)
        {
            // forceUnsigned is ignored and only the .inf file itself is copied, with no checks.
            // Microsoft.Dism instead stages the whole driver package into the image's driver store
            // and refuses an unsigned one unless forceUnsigned is set.
            CopyIntoImage(session, driverPath, Path.Combine("Windows", "INF"));
        }

        /// <summary>
        /// Copies the package file into the image's Windows\servicing\Packages folder.
        /// </summary>
        public static void AddPackage(DismSession session, string packagePath, bool ignoreCheck, bool preventPending)
        {
            // ignoreCheck and preventPending are ignored and the file is only copied.
            // Microsoft.Dism instead installs the .cab or .msu package into the image, running
            // applicability checks unless ignoreCheck is set.
            CopyIntoImage(session, packagePath, Path.Combine("Windows", "servicing", "Packages"));
        }

        /// <summary>
        /// Drops the records of mounts whose folder is gone.
        /// </summary>
        public static void CleanupMountpoints()
        {
            CheckInitialized();

            var mounts = ReadMounts();
            mounts.RemoveAll(mount => mount.MountStatus == DismMountStatus.Invalid);
            WriteMounts(mounts);
        }

        /// <summary>
        /// The recorded mounts; a mount whose folder is gone has the status Invalid.
        /// </summary>
        public static List<DismMountedImageInfo> GetMountedImages()
        {
            CheckInitialized();

            return ReadMounts();
        }

        private static void CheckInitialized()
        {
            if (!s_initialized)
            {
                throw new InvalidOperationException("DismApi.Initialize must be called first.");
            }
        }

        private static void CopyIntoImage(DismSession session, string filePath, string imageFolder)
        {
            CheckInitialized();

            if (session.IsClosed)
            {
                throw new InvalidOperationException("The session is closed.");
            }

            if (session.Mount.MountMode == DismMountMode.ReadOnly)
            {
                throw new UnauthorizedAccessException(
                    string.Format("The image at {0} is mounted read-only.", session.Mount.MountPath));
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(string.Format("The file {0} was not found.", filePath), filePath);
            }

            string folder = Path.Combine(session.Mount.MountPath, imageFolder);
            Directory.CreateDirectory(folder);
            File.Copy(filePath, Path.Combine(folder, Path.GetFileName(filePath)), true);
        }

        private static DismMountedImageInfo FindMount(List<DismMountedImageInfo> mounts, string mountPath)
        {
            string folder = FullPath(mountPath);
            var mount = mounts.FirstOrDefault(item => item.MountPath == folder);
            if (mount == null)
            {
                throw new DirectoryNotFoundException(string.Format("No image is mounted at {0}.", folder));
            }

            return mount;
        }

        private static string FullPath(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Sets the member of info that one "Key: value" line of "wimlib-imagex info" names.
        /// </summary>
        private static void ReadImageField(DismImageInfo info, Dictionary<string, string> fields, string key, string value)
        {
            switch (key)
            {
                case "Index":
                    info.ImageIndex = int.Parse(value, CultureInfo.InvariantCulture);
                    info.ImageType = DismImageType.Wim;
                    info.Architecture = DismProcessorArchitecture.None;
                    break;
                case "Name":
                    info.ImageName = value;
                    break;
                case "Description":
                    info.ImageDescription = value;
                    break;
                case "Total Bytes":
                    info.ImageSize = ulong.Parse(value, CultureInfo.InvariantCulture);
                    info.CustomizedInfo.Size = (long)info.ImageSize;
                    break;
                case "Directory Count":
                    info.CustomizedInfo.DirectoryCount = long.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "File Count":
                    info.CustomizedInfo.FileCount = long.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "Creation Time":
                    info.CustomizedInfo.CreatedTime = ParseTime(value);
                    break;
                case "Last Modification Time":
                    info.CustomizedInfo.ModifiedTime = ParseTime(value);
                    break;
                case "Architecture":
                    info.Architecture = value == "x86" ? DismProcessorArchitecture.Intel
                        : value == "x86_64" ? DismProcessorArchitecture.AMD64
                        : value == "ia64" ? DismProcessorArchitecture.IA64
                        : DismProcessorArchitecture.None;
                    break;
                case "Product Name":
                    info.ProductName = value;
                    break;
                case "Edition ID":
                    info.EditionId = value;
                    break;
                case "Installation Type":
                    info.InstallationType = value;
                    break;
                case "HAL":
                    info.Hal = value;
                    break;
                case "Product Type":
                    info.ProductType = value;
                    break;
                case "Product Suite":
                    info.ProductSuite = value;
                    break;
                case "System Root":
                    info.SystemRoot = value;
                    break;
                case "Default Language":
                    info.DefaultLanguage = new CultureInfo(value);
                    string languages;
                    fields.TryGetValue("Languages", out languages);
                    info.DefaultLanguageIndex = Math.Max(0, Array.IndexOf(
                        (languages ?? value).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), value));
                    break;
                case "Build":
                case "Service Pack Build":
                    // Major.Minor.Build, and the service pack build as the fourth part.
                    info.ProductVersion = new Version(string.Join(".", new[] { "Major Version", "Minor Version", "Build", "Service Pack Build" }
                        .Where(fields.ContainsKey).Select(name => fields[name])));
                    break;
                case "Service Pack Level":
                    info.SpLevel = int.Parse(value, CultureInfo.InvariantCulture);
                    break;
            }
        }

        /// <summary>
        /// Reads a time such as "Mon Dec 14 09:38:13 2026 UTC".
        /// </summary>
        private static DateTime ParseTime(string value)
        {
            return DateTime.ParseExact(value, "ddd MMM d HH:mm:ss yyyy 'UTC'", CultureInfo.InvariantCulture,
                                       DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal |
                                       DateTimeStyles.AssumeUniversal);
        }

        private static List<DismMountedImageInfo> ReadMounts()
        {
            var mounts = new List<DismMountedImageInfo>();
            if (!File.Exists(MountRegistryPath))
            {
                return mounts;
            }

            // One mount a line: folder, image file, index and mount mode, separated by tabs.
            foreach (string line in File.ReadAllLines(MountRegistryPath))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 4)
                {
                    continue;
                }

                mounts.Add(new DismMountedImageInfo
                {
                    MountPath = parts[0],
                    ImageFilePath = parts[1],
                    ImageIndex = int.Parse(parts[2], CultureInfo.InvariantCulture),
                    MountMode = (DismMountMode)Enum.Parse(typeof(DismMountMode), parts[3]),
                    MountStatus = Directory.Exists(parts[0]) ? DismMountStatus.Ok : DismMountStatus.Invalid
                });
            }

            return mounts;
        }

        private static void WriteMounts(List<DismMountedImageInfo> mounts)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MountRegistryPath));
            File.WriteAllLines(MountRegistryPath, mounts.Select(mount => string.Join("\t",
                mount.MountPath, mount.ImageFilePath, mount.ImageIndex, mount.MountMode)));
        }

        /// <summary>
        /// Runs wimlib-imagex with the arguments, writing input to its standard input when given, and
        /// returns its output; throws IOException with its error text when it fails.
        /// </summary>
        private static string RunWimlib(string input, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(WIMLIB_IMAGEX,
                string.Join(" ", arguments.Select(argument => "\"" + argument.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = input != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using (var process = Process.Start(startInfo))
            {
                var errorText = process.StandardError.ReadToEndAsync();
                if (input != null)
                {
                    process.StandardInput.Write(input);
                    process.StandardInput.Close();
                }

                string outputText = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new IOException(errorText.Result.Trim());
                }

                return outputText;
            }
        }

        #endregion Methods
    }
}
