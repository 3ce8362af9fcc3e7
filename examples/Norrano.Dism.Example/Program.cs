/*
 * Reads the back-end name and up to four paths from the command line, builds one
 * ImageManagementBase over the image file and runs it through a fixed sequence: list the images,
 * mount index 1, add a driver and a package only when their paths were given, list the mounts,
 * then unmount with commit. The steps after the mount run only if the mount succeeded. The exit
 * code comes from the last mount or unmount result, so a failed AddDriver or AddPackage is printed
 * but can still end in 0.
 */
namespace Norrano.Dism.Example
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Services one image file through the back end that --backend picks (command, commandex or
    /// api): lists its images, mounts index 1 read-write, adds the drivers of a folder and a
    /// package, lists the mounts and unmounts committing, printing what each call returned.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "Usage: Norrano.Dism.Example [--backend command|commandex|api] IMAGE MOUNTDIR [DRIVERDIR] [PACKAGE]";

        private static int Main(string[] args)
        {
            bool bSucceeded = false;
            string backEndName = "command";
            List<string> paths = new List<string>();

            for (int i = 0; i < args.Length; i++)
            {
                // --backend takes the next argument as the back-end name. Given last, with nothing
                // after it, it lands in the path list instead, so "a.wim mnt --backend" makes
                // "--backend" the driver path.
                if (args[i] == "--backend" && i + 1 < args.Length)
                {
                    backEndName = args[++i];
                }
                else
                {
                    paths.Add(args[i]);
                }
            }

            if (paths.Count < 2)
            {
                Console.WriteLine(Usage);
                return 1;
            }

            string imageFilePath = paths[0];
            string mountPath = paths[1];
            // The third and fourth paths are optional and default to empty, which the checks below
            // skip; any fifth path is ignored.
            string driverPath = paths.Count > 2 ? paths[2] : String.Empty;
            string packagePath = paths.Count > 3 ? paths[3] : String.Empty;

            ImageManagementBase imageManagement;
            // Names match exactly and with case, so "API" or an unknown name prints the usage and
            // exits 1 before any image work.
            switch (backEndName)
            {
                case "api":
                    imageManagement = new ImageManagementApi(imageFilePath);
                    break;
                case "commandex":
                    imageManagement = new ImageManagementCommandEx(imageFilePath);
                    break;
                case "command":
                    imageManagement = new ImageManagementCommand(imageFilePath);
                    break;
                default:
                    Console.WriteLine(Usage);
                    return 1;
            }

            List<IxtelioDismImageInfo> imageInfos = new List<IxtelioDismImageInfo>();
            imageManagement.GetImageInfo(ref imageInfos);
            Console.WriteLine("GetImageInfo: {0} image(s)", imageInfos.Count);
            foreach (IxtelioDismImageInfo imageInfo in imageInfos)
            {
                Console.WriteLine("  {0}: {1}, {2} bytes", imageInfo.ImageIndex, imageInfo.ImageName, imageInfo.ImageSize);
            }

            // Index 1 is always the one mounted, whatever GetImageInfo listed.
            bSucceeded = imageManagement.MountImage(mountPath, 1, false);
            Console.WriteLine("MountImage: {0}", bSucceeded);
            if (bSucceeded)
            {
                // A path that is empty or only spaces skips this step.
                if (!string.IsNullOrEmpty(driverPath) && !string.IsNullOrWhiteSpace(driverPath))
                {
                    Console.WriteLine("AddDriver: {0}", imageManagement.AddDriver(mountPath, driverPath, false, true));
                }

                if (!string.IsNullOrEmpty(packagePath) && !string.IsNullOrWhiteSpace(packagePath))
                {
                    List<string> packagePaths = new List<string> { packagePath };
                    Console.WriteLine("AddPackage: {0}", imageManagement.AddPackage(mountPath, packagePaths, false, false));
                }

                List<IxtelioMountedWimInfo> mountedWimInfos = new List<IxtelioMountedWimInfo>();
                imageManagement.GetMountedWimInfo(ref mountedWimInfos);
                Console.WriteLine("GetMountedWimInfo: {0} mount(s)", mountedWimInfos.Count);
                foreach (IxtelioMountedWimInfo mountedWimInfo in mountedWimInfos)
                {
                    Console.WriteLine("  {0}: image {1} of {2}, read/write {3}, status ok {4}", mountedWimInfo.MountDir,
                                      mountedWimInfo.ImageIndex, mountedWimInfo.ImageFile,
                                      mountedWimInfo.MountedReadOrWrite, mountedWimInfo.Status);
                }

                // With commit, changes made by the driver and package steps are written back. This
                // result replaces the mount result and becomes the exit code.
                bSucceeded = imageManagement.UnmountImage(mountPath, true);
                Console.WriteLine("UnmountImage: {0}", bSucceeded);
            }

            // Only the api back end is disposed here; the command back ends get no cleanup call.
            ImageManagementApi imageManagementApi = imageManagement as ImageManagementApi;
            if (imageManagementApi != null)
            {
                imageManagementApi.Dispose();
            }

            return bSucceeded ? 0 : 1;
        }
    }
}
