/*
 * Variant of ImageManagementCommand that uses the image-generic dism options /ImageFile,
 * /Get-ImageInfo, /Mount-Image, /Unmount-Image, /Cleanup-Mountpoints and /Get-MountedImageInfo in
 * place of the WIM-specific ones. Each override keeps the base method's flow: the same argument
 * checks, the same ExeCommand call with true and the same success test on standard output.
 * AddDriver and AddPackage are inherited unchanged, because they address the image through its
 * mount directory with /image.
 */
namespace Norrano.Dism
{
    using System;
    using System.Collections.Generic;
    using Norrano.Dism.Utilities;

    public class ImageManagementCommandEx : ImageManagementCommand
    {
        public ImageManagementCommandEx()
            : base(String.Empty)
        {
        }

        public ImageManagementCommandEx(string imageFilePath)
            : base(imageFilePath)
        {
        }

        /// <summary>
        /// This is the same two-pass listing as the base version: one summary run for the indexes,
        /// then one /Get-ImageInfo run per index. RetrieveIndexTable and IxtelioDismImageInfo
        /// therefore parse this command's output too.
        /// </summary>
        public override void GetImageInfo(ref List<IxtelioDismImageInfo> pDismImageInfos)
        {
            if (pDismImageInfos == null)
            {
                return;
            }

            if (pDismImageInfos.Count > 0)
            {
                pDismImageInfos.Clear();
            }

            if (!Exists)
            {
                return;
            }

            // Example: file D:\img\install.wim produces the command line /Get-ImageInfo
            // /ImageFile:"D:\img\install.wim" /english.
            string arguments = string.Format("/ImageFile:\"{0}\" /english", ImageFilePath);
            string pStandardOutputText = null;
            string pStandardErrorText = null;
            ExeCommand(true, "/Get-ImageInfo", arguments, out pStandardOutputText, out pStandardErrorText);

            if (string.IsNullOrEmpty(pStandardOutputText))
            {
                return;
            }

            // Extract Index numbers and store them into a list
            List<int> indexTable = new List<int>();
            RetrieveIndexTable(pStandardOutputText, ref indexTable);
            if (indexTable.Count == 0)
            {
                return;
            }

            List<string> imagesInfo = new List<string>();
            foreach (int index in indexTable)
            {
                arguments = string.Format("/ImageFile:\"{0}\" /Index:{1} /english", ImageFilePath, index);
                ExeCommand(true, "/Get-ImageInfo", arguments, out pStandardOutputText, out pStandardErrorText);
                if (!string.IsNullOrEmpty(pStandardOutputText))
                {
                    imagesInfo.Add(pStandardOutputText);
                }
            }

            if (imagesInfo.Count == 0)
            {
                return;
            }

            IxtelioDismImageInfo dismImageInfo = null;
            foreach (string imageInfo in imagesInfo)
            {
                dismImageInfo = new IxtelioDismImageInfo(imageInfo);
                if (dismImageInfo.ImageIndex != -1 && dismImageInfo.ImageType != IxtelioDismImageType.Unsupported)
                {
                    pDismImageInfos.Add(dismImageInfo);
                }
            }
        }

        /// <summary>
        /// Indexes start at 1; a blank path or an index below 1 fails before dism runs.
        /// </summary>
        public override bool MountImage(string mountPath, int imageIndex, bool bReadOnly)
        {
            bool bSucceeded = false;

            string arguments = String.Empty;
            string pStandardOutputText = String.Empty;
            string pStandardErrorText = String.Empty;

            if (string.IsNullOrEmpty(mountPath) || string.IsNullOrWhiteSpace(mountPath))
            {
                return bSucceeded;
            }

            if (imageIndex < 1)
            {
                return bSucceeded;
            }

            if (!bReadOnly)
            {
                arguments = String.Format("/ImageFile:\"{0}\" /index:{1} /MountDir:\"{2}\" /english", ImageFilePath,
                                          imageIndex, mountPath);
            }
            else
            {
                arguments = String.Format("/ImageFile:\"{0}\" /index:{1} /MountDir:\"{2}\" /ReadOnly /english", ImageFilePath,
                                          imageIndex, mountPath);
            }

            // /Mount-Image receives the same /index, /MountDir and /ReadOnly switches that the
            // base passes to /Mount-Wim; only /ImageFile replaces /WimFile.
            ExeCommand(true, "/Mount-Image", arguments, out pStandardOutputText, out pStandardErrorText);
            if (string.IsNullOrEmpty(pStandardOutputText))
            {
                return bSucceeded;
            }

            bSucceeded = StringAid.IsOperationCompletedSuccessfully(pStandardOutputText);
            if (!bSucceeded)
            {
                return bSucceeded;
            }

            return bSucceeded;
        }

        /// <summary>
        /// Like the base, this works on the mount directory alone; only the option name changes to
        /// /Unmount-Image.
        /// </summary>
        public override bool UnmountImage(string mountPath, bool commitChanges)
        {
            bool bSucceeded = false;

            if (string.IsNullOrEmpty(mountPath) || string.IsNullOrWhiteSpace(mountPath))
            {
                return bSucceeded;
            }

            string arguments;
            if (commitChanges)
            {
                arguments = String.Format("/MountDir:\"{0}\" /Commit /english", mountPath);
            }
            else
            {
                arguments = String.Format("/MountDir:\"{0}\" /discard /english", mountPath);
            }

            string pStandardOutputText = null;
            string pStandardErrorText = null;
            ExeCommand(true, "/Unmount-Image", arguments, out pStandardOutputText, out pStandardErrorText);

            if (String.IsNullOrEmpty(pStandardOutputText))
            {
                return bSucceeded;
            }

            bSucceeded = StringAid.IsOperationCompletedSuccessfully(pStandardOutputText);
            if (!bSucceeded)
            {
                return bSucceeded;
            }

            return bSucceeded;
        }

        /// <summary>
        /// Runs /Cleanup-Mountpoints in place of /Cleanup-Wim; the output is discarded and nothing
        /// is reported back.
        /// </summary>
        public override void Cleanup()
        {
            string arguments = String.Empty;
            string pStandardOutputText = String.Empty;
            string pStandardErrorText = String.Empty;

            arguments = "/English";
            ExeCommand(true, "/Cleanup-Mountpoints", arguments, out pStandardOutputText, out pStandardErrorText);

            if (String.IsNullOrEmpty(pStandardOutputText))
            {
                return;
            }
        }

        /// <summary>
        /// The gatekeeping is the same as in the base: a null list is ignored, the list is cleared,
        /// and only output that passes the success check and is not recognised as naming no mounted
        /// images reaches the converter.
        /// </summary>
        public override void GetMountedWimInfo(ref List<IxtelioMountedWimInfo> pIxtelioMountedWimInfos)
        {
            string arguments = string.Empty;
            string pStandardOutputText = string.Empty;
            string pStandardErrorText = string.Empty;

            if (pIxtelioMountedWimInfos == null)
            {
                return;
            }

            if (pIxtelioMountedWimInfos.Count > 0)
            {
                pIxtelioMountedWimInfos.Clear();
            }

            arguments = "/English";
            ExeCommand(true, "/Get-MountedImageInfo", arguments, out pStandardOutputText, out pStandardErrorText);

            if (string.IsNullOrEmpty(pStandardOutputText))
            {
                return;
            }

            if (!StringAid.IsOperationCompletedSuccessfully(pStandardOutputText))
            {
                return;
            }

            if (StringAid.IsNoMountedImagesFound(pStandardOutputText))
            {
                return;
            }

            // The converter used by the base also parses the /Get-MountedImageInfo output here.
            IxtelioMountedWimInfoConverter ixtelioMountedWimInfoConverter = new IxtelioMountedWimInfoConverter();
            ixtelioMountedWimInfoConverter.ToInfo(pStandardOutputText, ref pIxtelioMountedWimInfos);
        }
    }
}
