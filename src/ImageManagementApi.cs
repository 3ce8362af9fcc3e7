/*
 * Implements the image servicing operations over the Microsoft.Dism managed API: reading image
 * metadata, mounting and unmounting images, adding drivers and packages to a mounted image,
 * listing mounts and cleaning up mount points. A static counter under a lock ties every instance
 * to one process-wide API lifetime: the constructor initialises the API for the first user and
 * Dispose shuts it down after the last. Driver and package additions open an offline session on
 * the mount folder, run each item through it and close it on both success and failure. Results are
 * mapped into this library's info types, with enums cast by numeric value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Dism;

namespace Norrano.Dism
{
    public class ImageManagementApi : ImageManagementBase, IDisposable
    {
        #region Fields

        /// <summary>
        /// Guards s_apiUsers together with the Initialize and Shutdown calls, so two threads cannot
        /// both see a count of zero and initialise twice, or shut down while another instance is
        /// being created.
        /// </summary>
        private static readonly object s_apiLock = new object();
        /// <summary>
        /// Number of constructed instances not yet disposed, shared by all instances. Example: two
        /// instances created and one disposed leaves 1, so the API stays initialised.
        /// </summary>
        private static int s_apiUsers;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Leaves ImageFilePath empty, so GetImageInfo throws until the property is assigned;
        /// unmounting, driver and package calls take their own paths and do not read it.
        /// </summary>
        public ImageManagementApi()
            : this(string.Empty)
        {
        }

        /// <summary>
        /// The first live instance initialises the process-wide servicing API and disposing the
        /// last one shuts it down, so each instance must be disposed once.
        /// </summary>
        public ImageManagementApi(string imageFilePath)
        {
            lock (s_apiLock)
            {
                if (s_apiUsers == 0)
                {
                    // Only error-level messages are logged by the servicing API.
                    DismApi.Initialize(DismLogLevel.LogErrors);
                }

                s_apiUsers++;
            }

            // The path is only stored here; nothing checks that the file exists until Exists is
            // read.
            ImageFilePath = imageFilePath;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Read by Dispose(bool) as its once-only guard.
        /// </summary>
        public bool IsDisposed { get; protected set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Order of checks matters: a blank or missing image path throws FileNotFoundException even
        /// when the list is null; a null list then returns quietly; otherwise the list is emptied
        /// before filling, so its old contents are lost even if the API call throws.
        /// </summary>
        public override void GetImageInfo(ref List<IxtelioDismImageInfo> pDismImageInfos)
        {
            if (!Exists)
            {
                throw new FileNotFoundException();
            }

            if (pDismImageInfos == null)
            {
                return;
            }

            if (pDismImageInfos.Count > 0)
            {
                pDismImageInfos.Clear();
            }

            // One entry per image held in the file; exceptions from the API are not caught here
            // and reach the caller.
            var currentInfos = DismApi.GetImageInfo(ImageFilePath);

            if (currentInfos.Count == 0)
            {
                return;
            }
            
            IxtelioDismImageInfo nextImageInfo;

            foreach (var item in currentInfos)
            {
                nextImageInfo = new IxtelioDismImageInfo();
                // Enum casts keep the numeric value, so each Ixtelio enum must use the same
                // numbers as its Microsoft.Dism counterpart or the mapped value changes meaning.
                nextImageInfo.Architecture = (IxtelioDismProcessorArchitecture)item.Architecture;
                nextImageInfo.Bootable = (IxtelioDismImageBootable)item.Bootable;
                // The parameterless constructor parses nothing, so the object initializer supplies
                // all five values straight from the API entry.
                nextImageInfo.CustomizedInfo = 
                    new IxtelioDismWimCustomizedInfo
                    {
                        DirectoryCount = item.CustomizedInfo.DirectoryCount,
                        FileCount = item.CustomizedInfo.FileCount,
                        CreatedTime = item.CustomizedInfo.CreatedTime,
                        ModifiedTime = item.CustomizedInfo.ModifiedTime,
                        Size = item.CustomizedInfo.Size
                    };
                // Languages has no setter, so entries built here keep an empty language list; only
                // the default language and its index are carried over.
                nextImageInfo.DefaultLanguage = item.DefaultLanguage;
                nextImageInfo.DefaultLanguageIndex = item.DefaultLanguageIndex;
                nextImageInfo.EditionId = item.EditionId;
                nextImageInfo.Hal = item.Hal;
                nextImageInfo.ImageDescription = item.ImageDescription;
                nextImageInfo.ImageIndex = item.ImageIndex;
                nextImageInfo.ImageName = item.ImageName;
                nextImageInfo.ImageSize = item.ImageSize;
                nextImageInfo.ImageType = (IxtelioDismImageType)item.ImageType;
                nextImageInfo.InstallationType = item.InstallationType;
                nextImageInfo.ProductName = item.ProductName;
                nextImageInfo.ProductSuite = item.ProductSuite;
                nextImageInfo.ProductType = item.ProductType;
                nextImageInfo.ProductVersion = item.ProductVersion;
                nextImageInfo.SpLevel = item.SpLevel;
                nextImageInfo.SystemRoot = item.SystemRoot;
                pDismImageInfos.Add(nextImageInfo);
            }
        }

        /// <summary>
        /// Returns false without calling the API for a blank mount path or an index below 1, since
        /// image indexes start at 1. Any API failure also becomes false, with the exception
        /// discarded.
        /// </summary>
        public override bool MountImage(string mountPath, int imageIndex, bool bReadOnly)
        {
            bool bResult = false;

            if (string.IsNullOrEmpty(mountPath) ||
                string.IsNullOrWhiteSpace(mountPath))
            {
                return bResult;
            }

            if (imageIndex < 1)
            {
                return bResult;
            }

            try
            {
                // Mounts the image at ImageFilePath, so that property must name the file before
                // this is called.
                DismApi.MountImage(ImageFilePath, mountPath, imageIndex, bReadOnly);

                bResult = true;
            }
            catch
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// commitChanges saves changes made in the mount folder back to the image before
        /// unmounting; false discards them. Failure is reported only as false.
        /// </summary>
        public override bool UnmountImage(string mountPath, bool commitChanges)
        {
            bool bResult = false;

            if (string.IsNullOrEmpty(mountPath) ||
                string.IsNullOrWhiteSpace(mountPath))
            {
                return bResult;
            }

            try
            {
                DismApi.UnmountImage(mountPath, commitChanges);
                bResult = true;
            }
            catch
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Adds every .inf inside driverPath; with bRecurse, the .inf files of its subfolders too.
        /// </summary>
        public override bool AddDriver(string mountPath, string driverPath, bool bForceUnsigned, bool bRecurse)
        {
            bool bResult = false;
            DismSession session = null;

            if (string.IsNullOrEmpty(mountPath) || string.IsNullOrWhiteSpace(mountPath))
            {
                return bResult;
            }

            if (string.IsNullOrEmpty(driverPath) ||
                string.IsNullOrWhiteSpace(driverPath))
            {
                return bResult;
            }

            try
            {
                // Throws when driverPath does not exist, which the catch turns into false before
                // any session is opened.
                var files = Directory.GetFiles(driverPath, "*.inf",
                                               bRecurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

                // A folder with no .inf files counts as failure, and no session is opened.
                if (files.Count() == 0)
                {
                    return bResult;
                }

                // One session serves every driver file; it targets the mounted image folder, not
                // the image file.
                session = DismApi.OpenOfflineSession(mountPath);

                foreach (var item in files)
                {
                    // A failure here jumps to the catch, so drivers already added stay in the
                    // image while the method returns false.
                    DismApi.AddDriver(session, item, bForceUnsigned);
                }

                // Closed here on success; the catch closes it on failure.
                DismApi.CloseSession(session);

                bResult = true;
            }
            catch
            {
                // session is still null when the failure came before OpenOfflineSession returned,
                // so there is nothing to close.
                if (session != null)
                {
                    DismApi.CloseSession(session);
                }

                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Adds each folder of driverPaths in order through the single-path overload, stopping at
        /// the first that fails; drivers added before it remain in the image.
        /// </summary>
        public override bool AddDriver(string mountPath, List<string> driverPaths, bool bForceUnsigned, bool bRecurse)
        {
            bool bResult = false;

            // An empty list returns false, as does a list in which any folder fails.
            if (driverPaths.Count == 0)
            {
                return bResult;
            }

            // Each folder opens and closes its own session. Example: for folders A, B and C where
            // B has no .inf files, A is added, B returns false and C is never tried.
            bResult = driverPaths.All(item => AddDriver(mountPath, item, bForceUnsigned, bRecurse));

            return bResult;
        }

        /// <summary>
        /// Any exception is discarded, so the caller cannot tell whether the mount points were
        /// cleaned.
        /// </summary>
        public override void Cleanup()
        {
            try
            {
                DismApi.CleanupMountpoints();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null list returns quietly; otherwise the list is cleared and rebuilt from the API's
        /// current mounts. Exceptions from GetMountedImages are not caught.
        /// </summary>
        public override void GetMountedWimInfo(ref List<IxtelioMountedWimInfo> pIxtelioMountedWimInfos)
        {
            if (pIxtelioMountedWimInfos == null)
            {
                return;
            }

            if (pIxtelioMountedWimInfos.Count > 0)
            {
                pIxtelioMountedWimInfos.Clear();
            }

            foreach (var item in DismApi.GetMountedImages())
            {
                // MountedReadOrWrite is true only for a read-write mount and Status only for an Ok
                // mount status; every other mode or status maps to false.
                pIxtelioMountedWimInfos.Add(
                    new IxtelioMountedWimInfo
                    {
                        MountDir = item.MountPath,
                        ImageFile = item.ImageFilePath,
                        ImageIndex = item.ImageIndex,
                        MountedReadOrWrite = item.MountMode == DismMountMode.ReadWrite,
                        Status = item.MountStatus == DismMountStatus.Ok
                    });
            }
        }

        /// <summary>
        /// Adds each package of packagePaths in order in one offline session; a failing package
        /// stops the loop and packages added before it remain in the image.
        /// </summary>
        public override bool AddPackage(string mountPath, List<string> packagePaths, bool bIgnoreCheck, bool bPreventPending)
        {
            bool bResult = false;
            DismSession session = null;

            if (string.IsNullOrEmpty(mountPath) || string.IsNullOrWhiteSpace(mountPath))
            {
                return bResult;
            }

            // An empty list fails without opening a session.
            if (packagePaths.Count == 0)
            {
                return bResult;
            }

            try
            {
                // bIgnoreCheck and bPreventPending are passed unchanged to every package in the
                // list.
                session = DismApi.OpenOfflineSession(mountPath);

                foreach (var item in packagePaths)
                {
                    DismApi.AddPackage(session, item, bIgnoreCheck, bPreventPending);
                }

                DismApi.CloseSession(session);

                bResult = true;
            }
            catch
            {
                if (session != null)
                {
                    DismApi.CloseSession(session);
                }

                bResult = false;
            }

            return bResult;
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime not to finalize this object once it has been disposed explicitly.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guarded so each instance gives up its use of the API once; Shutdown runs when no other
        /// instance still uses it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            // Only an explicit Dispose releases this instance's share of the API; a call with
            // disposing false just marks the object disposed.
            if (disposing)
            {
                lock (s_apiLock)
                {
                    // Decrement then test: with two instances, the first disposal takes the count
                    // from 2 to 1 and leaves the API up, the second takes it to 0 and shuts it
                    // down.
                    if (--s_apiUsers == 0)
                    {
                        DismApi.Shutdown();
                    }
                }
            }

            IsDisposed = true;
        }

        #endregion Methods
    }
}
