// Stand-in for Windows' dism.exe, a host program these machines lack. It reads the options as
// Norrano.Dism's command back ends write them and prints DISM's English layout, while the image
// work itself is done by the Microsoft.Dism stand-in. stubs/dism.exe starts it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Dism;

namespace Dism
{
    internal static class Program
    {
        #region Fields

        private static readonly string[] Verbs =
        {
            "Get-WimInfo", "Get-ImageInfo", "Get-MountedWimInfo", "Get-MountedImageInfo", "Mount-Wim",
            "Mount-Image", "Unmount-Wim", "Unmount-Image", "Cleanup-Wim", "Cleanup-Mountpoints",
            "Add-Driver", "Add-Package"
        };

        #endregion Fields

        #region Methods

        /// <summary>
        /// Each "/Name:value" or "/Name" argument is an option, matched without regard to case;
        /// one of them is the verb. Exits 0 after "The operation completed successfully.", else 1
        /// after "Error: ...".
        /// </summary>
        private static int Main(string[] args)
        {
            var options = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args.Where(item => item.StartsWith("/")))
            {
                int separator = arg.IndexOf(':');
                string name = separator < 0 ? arg.Substring(1) : arg.Substring(1, separator - 1);
                if (!options.ContainsKey(name))
                {
                    options[name] = new List<string>();
                }
                options[name].Add(separator < 0 ? string.Empty : arg.Substring(separator + 1));
            }

            Console.WriteLine();
            Console.WriteLine("Deployment Image Servicing and Management tool");
            // A fixed version line, unlike the real dism.exe, which prints the version of its own
            // build here.
            Console.WriteLine("Version: 10.0.0.0");
            Console.WriteLine();

            DismApi.Initialize(DismLogLevel.LogErrors);
            try
            {
                string verb = Verbs.FirstOrDefault(options.ContainsKey);
                if (verb == null)
                {
                    throw new ArgumentException("No known command was given.");
                }

                RunVerb(verb, options);
                Console.WriteLine("The operation completed successfully.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex.Message);
                // Every failure exits 1 here, unlike the real dism.exe, which exits with the
                // Windows error code of the failure, such as 87 for a parameter it rejects.
                return 1;
            }
            finally
            {
                DismApi.Shutdown();
            }
        }

        private static void RunVerb(string verb, Dictionary<string, List<string>> options)
        {
            switch (verb)
            {
                case "Get-WimInfo":
                    ShowImages(Value(options, "WimFile"), options);
                    break;
                case "Get-ImageInfo":
                    ShowImages(Value(options, "ImageFile"), options);
                    break;
                case "Get-MountedWimInfo":
                case "Get-MountedImageInfo":
                    ShowMounts();
                    break;
                case "Mount-Wim":
                case "Mount-Image":
                    DismApi.MountImage(Value(options, verb == "Mount-Wim" ? "WimFile" : "ImageFile"),
                                       Value(options, "MountDir"), int.Parse(Value(options, "Index")),
                                       options.ContainsKey("ReadOnly"));
                    break;
                case "Unmount-Wim":
                case "Unmount-Image":
                    if (options.ContainsKey("Commit") == options.ContainsKey("Discard"))
                    {
                        throw new ArgumentException("Either /Commit or /Discard must be given.");
                    }
                    DismApi.UnmountImage(Value(options, "MountDir"), options.ContainsKey("Commit"));
                    break;
                case "Cleanup-Wim":
                case "Cleanup-Mountpoints":
                    DismApi.CleanupMountpoints();
                    break;
                case "Add-Driver":
                    AddDrivers(options);
                    break;
                case "Add-Package":
                    AddPackages(options);
                    break;
            }
        }

        /// <summary>
        /// Without /Index, the index, name, description and size of each image; with it, every
        /// detail of that image.
        /// </summary>
        private static void ShowImages(string imageFilePath, Dictionary<string, List<string>> options)
        {
            var images = DismApi.GetImageInfo(imageFilePath);
            if (options.ContainsKey("Index"))
            {
                int index = int.Parse(Value(options, "Index"));
                images = images.Where(image => image.ImageIndex == index).ToList();
                if (images.Count == 0)
                {
                    throw new ArgumentException(string.Format("The image file holds no image {0}.", index));
                }
            }

            Console.WriteLine("Details for image : {0}", imageFilePath);
            Console.WriteLine();
            foreach (var image in images)
            {
                Console.WriteLine("Index : {0}", image.ImageIndex);
                Console.WriteLine("Name : {0}", image.ImageName);
                Console.WriteLine("Description : {0}", image.ImageDescription);
                Console.WriteLine("Size : {0} bytes", image.ImageSize.ToString("N0", CultureInfo.InvariantCulture));
                // This detail listing lacks the WIM Bootable, ServicePack Build and Languages
                // lines that the real tool's detail listing prints.
                if (options.ContainsKey("Index"))
                {
                    Console.WriteLine("Architecture : {0}", image.Architecture == DismProcessorArchitecture.AMD64 ? "x64"
                        : image.Architecture == DismProcessorArchitecture.Intel ? "x86"
                        : image.Architecture == DismProcessorArchitecture.IA64 ? "ia64" : string.Empty);
                    Console.WriteLine("Hal : {0}", string.IsNullOrEmpty(image.Hal) ? "<undefined>" : image.Hal);
                    Console.WriteLine("Version : {0}", image.ProductVersion);
                    Console.WriteLine("ServicePack Level : {0}", image.SpLevel);
                    Console.WriteLine("Edition : {0}", image.EditionId);
                    Console.WriteLine("Installation : {0}", image.InstallationType);
                    Console.WriteLine("ProductType : {0}", image.ProductType);
                    Console.WriteLine("ProductSuite : {0}", image.ProductSuite);
                    Console.WriteLine("System Root : {0}", image.SystemRoot);
                    Console.WriteLine("Directories : {0}", image.CustomizedInfo.DirectoryCount);
                    Console.WriteLine("Files : {0}", image.CustomizedInfo.FileCount);
                    Console.WriteLine("Created : {0}", image.CustomizedInfo.CreatedTime.ToString("yyyy/MM/dd - HH:mm:ss", CultureInfo.InvariantCulture));
                    Console.WriteLine("Modified : {0}", image.CustomizedInfo.ModifiedTime.ToString("yyyy/MM/dd - HH:mm:ss", CultureInfo.InvariantCulture));
                }
                Console.WriteLine();
            }
        }

        private static void ShowMounts()
        {
            var mounts = DismApi.GetMountedImages();
            if (mounts.Count == 0)
            {
                Console.WriteLine("No mounted images found.");
                Console.WriteLine();
                return;
            }

            Console.WriteLine("Mounted images:");
            Console.WriteLine();
            foreach (var mount in mounts)
            {
                Console.WriteLine("Mount Dir : {0}", mount.MountPath);
                Console.WriteLine("Image File : {0}", mount.ImageFilePath);
                Console.WriteLine("Image Index : {0}", mount.ImageIndex);
                Console.WriteLine("Mounted Read/Write : {0}", mount.MountMode == DismMountMode.ReadWrite ? "Yes" : "No");
                Console.WriteLine("Status : {0}", mount.MountStatus);
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Each /Driver: is a .inf file or a folder of them; /Recurse takes the subfolders too.
        /// </summary>
        private static void AddDrivers(Dictionary<string, List<string>> options)
        {
            var search = new EnumerationOptions
            {
                MatchCasing = MatchCasing.CaseInsensitive,
                RecurseSubdirectories = options.ContainsKey("Recurse")
            };
            var infPaths = Values(options, "Driver").SelectMany(path => Directory.Exists(path)
                ? Directory.GetFiles(path, "*.inf", search)
                : new[] { path }).ToList();
            if (infPaths.Count == 0)
            {
                throw new FileNotFoundException("No driver package was found.");
            }

            ServiceImage(options, session =>
            {
                foreach (string infPath in infPaths)
                {
                    Console.WriteLine("Installing {0}", infPath);
                    DismApi.AddDriver(session, infPath, options.ContainsKey("ForceUnsigned"));
                }
            });
        }

        private static void AddPackages(Dictionary<string, List<string>> options)
        {
            ServiceImage(options, session =>
            {
                foreach (string packagePath in Values(options, "PackagePath"))
                {
                    Console.WriteLine("Processing {0}", packagePath);
                    DismApi.AddPackage(session, packagePath, options.ContainsKey("IgnoreCheck"),
                                       options.ContainsKey("PreventPending"));
                }
            });
        }

        /// <summary>
        /// Runs the work in a session over the image that /Image: names, closing it afterwards.
        /// </summary>
        private static void ServiceImage(Dictionary<string, List<string>> options, Action<DismSession> work)
        {
            var session = DismApi.OpenOfflineSession(Value(options, "Image"));
            try
            {
                work(session);
            }
            finally
            {
                DismApi.CloseSession(session);
            }
        }

        private static string Value(Dictionary<string, List<string>> options, string name)
        {
            return Values(options, name)[0];
        }

        private static List<string> Values(Dictionary<string, List<string>> options, string name)
        {
            List<string> values;
            if (!options.TryGetValue(name, out values) || values.Any(string.IsNullOrWhiteSpace))
            {
                throw new ArgumentException(string.Format("The /{0} option needs a value.", name));
            }

            return values;
        }

        #endregion Methods
    }
}
