/*
 * Static helpers for drives: look up a drive by its exact root name, map a logical disk to its
 * physical disk through WMI associations, and prepare a drive for Windows setup by repartitioning
 * or formatting it. FormatDrive4Diskpart chains GetPhysicalDriveNumber into a scripted diskpart
 * session, while FormatDrive4WMI formats the volume in place through Win32_Volume.Format.
 */
namespace Norrano.Dism.Utilities
{
    using System;
    using System.IO;
    using System.Management;

    public static class DiskAid
    {
        /// <summary>
        /// rootPath is compared to DriveInfo.Name exactly, so it needs the form "E:\"; "E:" matches
        /// nothing and yields 0.
        /// </summary>
        public static long GetDriveSize(string rootPath)
        {
            long driveSize = 0;

            if (string.IsNullOrEmpty(rootPath) || string.IsNullOrWhiteSpace(rootPath))
            {
                return driveSize;
            }

            var drives = DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                if (drive.Name != rootPath)
                {
                    continue;
                }

                driveSize = drive.TotalSize;
                break;
            }

            return driveSize;
        }

        /// <summary>
        /// Walks the Win32_LogicalDisk, Win32_DiskPartition and Win32_DiskDrive associations and
        /// returns the DeviceID of the last disk drive found, or an empty string when none match.
        /// Only the first two characters of logicalDiskId are used, so "E:\" becomes "E:"; a
        /// shorter or null argument throws.
        /// </summary>
        public static String GetPhysicalDriveNumber(String logicalDiskId)
        {
            string deviceId = string.Empty;

            // Backslashes and single quotes are escaped because the value sits inside a quoted WQL
            // string literal.
            string logicalDisk = logicalDiskId.Substring(0, 2).Replace("\\", "\\\\").Replace("'", "\\'");
            String searchScope = "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + logicalDisk + "'} WHERE AssocClass = Win32_LogicalDiskToPartition";
            using (var diskPartitionQuery = new ManagementObjectSearcher(searchScope))
            using (var diskPartitionCollection = diskPartitionQuery.Get())
            {
                foreach (ManagementBaseObject diskPartition in diskPartitionCollection)
                using (diskPartition)
                {
                    searchScope = "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + diskPartition["DeviceID"] + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition";
                    using (var diskDriveQuery = new ManagementObjectSearcher(searchScope))
                    using (var diskDriveCollection = diskDriveQuery.Get())
                    {
                        foreach (var diskDrive in diskDriveCollection)
                        using (diskDrive)
                        {
                            deviceId = diskDrive["DeviceID"].ToString();
                        }
                    }
                }
            }

            Console.WriteLine(deviceId);
            return deviceId;
        }

        /// <summary>
        /// Returns null when no drive name equals path exactly, for example when "E:" is passed
        /// instead of "E:\".
        /// </summary>
        public static DriveInfo GetDriveInfo(string path)
        {
            DriveInfo drvInfo = null;

            var drives = DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                if (drive.Name != path)
                {
                    continue;
                }

                drvInfo = drive;
                break;
            }

            return drvInfo;
        }

        /// <summary>
        /// The cut-off is 31 whole GiB, because TotalSize is divided by 1073741824 with truncation.
        /// A 32,000,000,000-byte drive gives 29 and returns false, while a 64,000,000,000-byte
        /// drive gives 59 and returns true. A zero size or no matching name also returns false.
        /// </summary>
        public static bool IsDriveSizeOver32G(string rootPath)
        {
            bool isOver32G = false;

            const long driveSizeBase = 1024L * 1024L * 1024L; // 1GB
            const long driveSizeLimit = 0L;
            const long driveSize32G = 31L; // 31GB

            var drives = DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                if (drive.Name != rootPath)
                {
                    continue;
                }

                long driveSize = drive.TotalSize;
                if (driveSize <= driveSizeLimit)
                {
                    break;
                }

                long driveSizeGB = driveSize / driveSizeBase;
                if (driveSizeGB < driveSize32G)
                {
                    break;
                }

                isOver32G = true;

                break;
            }

            return isOver32G;
        }

        /// <summary>
        /// Erases the whole physical disk that holds driveLetter, creates one primary partition of
        /// 32768 MB, quick-formats it as FAT32 with the label WinSetup and marks it active. A blank
        /// letter, or one that maps to no physical disk, returns false before diskpart starts.
        /// </summary>
        public static bool FormatDrive4Diskpart(string driveLetter)
        {
            bool bSucceeded = false;

            if (string.IsNullOrEmpty(driveLetter) || string.IsNullOrWhiteSpace(driveLetter))
            {
                return bSucceeded;
            }

            string PhysicalDrive = GetPhysicalDriveNumber(driveLetter);
            if (string.IsNullOrEmpty(PhysicalDrive) || string.IsNullOrWhiteSpace(PhysicalDrive))
            {
                return bSucceeded;
            }

            // Win32_DiskDrive DeviceID values have the form \\.\PHYSICALDRIVEn, whose prefix is 17
            // characters, so for example "\\.\PHYSICALDRIVE1" leaves "1".
            string DiskNumber = PhysicalDrive.Substring(17);
            
            string DiskSystemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string exeDiskpartPath = Path.Combine(DiskSystemDir, "DISKPART.exe");

            var process = new System.Diagnostics.Process();
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.FileName = exeDiskpartPath;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            process.Start();

            // Execute the DISKPART commands
            string commandMsg = String.Format("select disk {0}", DiskNumber);
            // The commands are written to diskpart's standard input in order, and the final exit
            // ends the session so that ReadToEnd can return.
            process.StandardInput.WriteLine(commandMsg);
            process.StandardInput.WriteLine("clean");
            process.StandardInput.WriteLine("create partition primary size=32768");
            process.StandardInput.WriteLine("select partition 1");
            process.StandardInput.WriteLine("format fs=fat32 label=\"WinSetup\" quick");
            process.StandardInput.WriteLine("active");
            process.StandardInput.WriteLine("exit");

            // The output is read to the end before WaitForExit, then printed rather than parsed,
            // so the method returns true whenever the script ran to completion.
            string strResult = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            
            Console.WriteLine(strResult);

            bSucceeded = true;
            return bSucceeded;
        }

        /// <summary>
        /// Formats each Win32_Volume whose DriveLetter equals the first two characters of
        /// driveLetter, which must be a letter followed by a colon; for example, "E:\" becomes
        /// "E:". Returns true if any Format call returned 0, and false when no volume matches.
        /// </summary>
        public static bool FormatDrive4WMI(string driveLetter, string fileSystem = "FAT32", bool quickFormat = true, int clusterSize = 8192, string label = "WinSetup", bool enableCompression = false)
        {
            bool bSucceeded = false;

            var letter = driveLetter.Substring(0, 2);
            if (letter.Length != 2 || letter[1] != ':' || !Char.IsLetter(letter[0]))
            {
                return bSucceeded;
            }

            using (var drives = new ManagementObjectSearcher("select * from Win32_Volume WHERE DriveLetter = '" + letter + "'"))
            using (var volumes = drives.Get())
            foreach (ManagementObject volume in volumes)
            using (volume)
            {
                // The arguments are passed by position, in the order FileSystem, QuickFormat,
                // ClusterSize, Label, EnableCompression.
                var result = volume.InvokeMethod("Format", new object[] { fileSystem, quickFormat, clusterSize, label, enableCompression });
                // depends on the flavor of the operating system the return values type may vary so we cannot use a switch() here
                System.Console.WriteLine("Creation of process returned: " + result);
                // Convert.ToInt32 accepts the return value whatever its boxed numeric type; 0
                // means success, and a non-zero result never clears an earlier success.
                if (Convert.ToInt32(result) == 0)
                {
                    bSucceeded = true;
                }
            }

            return bSucceeded;
        }
    }
}
