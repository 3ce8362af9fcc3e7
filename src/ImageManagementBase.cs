/*
 * Declares the abstract contract for image servicing: metadata listing, mounting, driver and
 * package addition, mount listing and cleanup, plus the image path and an existence check built on
 * it.
 */
using System.Collections.Generic;
using System.IO;

namespace Norrano.Dism
{
    public abstract class ImageManagementBase
    {
        #region Properties

        /// <summary>
        /// Rechecks the disk on each read, so it follows later changes to ImageFilePath or to the
        /// file; a blank path gives false without touching the file system.
        /// </summary>
        public bool Exists
        {
            get
            {
                if (string.IsNullOrEmpty(ImageFilePath) ||
                    string.IsNullOrWhiteSpace(ImageFilePath))
                {
                    return false;
                }

                return File.Exists(ImageFilePath);
            }
        }

        public string ImageFilePath { get; set; }

        #endregion Properties

        #region Methods

        public abstract void GetImageInfo(ref List<IxtelioDismImageInfo> pDismImageInfos);

        public abstract bool MountImage(string mountPath, int imageIndex, bool bReadOnly);

        public abstract bool UnmountImage(string mountPath, bool commitChanges);

        public abstract bool AddDriver(string mountPath, string driverPath, bool bForceUnsigned, bool bRecurse);

        public abstract bool AddDriver(string mountPath, List<string> driverPaths, bool bForceUnsigned, bool bRecurse);

        public abstract void Cleanup();

        public abstract void GetMountedWimInfo(ref List<IxtelioMountedWimInfo> pIxtelioMountedWimInfos);

        public abstract bool AddPackage(string mountPath, List<string> packagePaths, bool bIgnoreCheck, bool bPreventPending);

        #endregion Methods
    }
}
