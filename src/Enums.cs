using System;

namespace Norrano.Dism
{
    /// <summary>
    /// Specifies the type of the image file.
    /// </summary>
    public enum IxtelioDismImageType : int
    {
        /// <summary>
        /// The image file type is not supported.
        /// </summary>
        Unsupported = -1,

        /// <summary>
        /// The image should be mounted from/to the WIM image file.
        /// </summary>
        Wim = 0,

        /// <summary>
        /// The image should be mounted from/to the VHD image file.
        /// </summary>
        Vhd = 1,
    }

    /// <summary>
    /// Determines where log messages are sent when used with the Dism API.
    /// </summary>
    public enum IxtelioDismLogLevel : int
    {
        /// <summary>
        /// Only error messages are logged. For an explanation of error message levels, see the log file.
        /// </summary>
        LogErrors = 0,

        /// <summary>
        /// Only error and warning messages are logged. For an explanation of error message levels, see the log file.
        /// </summary>
        LogErrorsWarnings = 1,

        /// <summary>
        /// Error, warning, and informational messages are logged. For an explanation of error message levels, see the log file.
        /// </summary>
        LogErrorsWarningsInfo = 2,

    }

    /// <summary>
    /// Specifies access permissions for the mounted image.
    /// </summary>
    public enum IxtelioDismMountMode : uint
    {
        /// <summary>
        /// The mounted image is read only. No changes can be made.
        /// </summary>
        ReadOnly = 1u,

        /// <summary>
        /// The mounted image will allow changes.
        /// </summary>
        ReadWrite = 0u,

    }

    /// <summary>
    /// Specifies the restart disposition of the component.
    /// </summary>
    public enum IxtelioDismRestartType : int
    {
        /// <summary>
        /// The image does not need to restart to complete the action.
        /// </summary>
        No = 0,

        /// <summary>
        /// The image may require a restart to complete the action.
        /// </summary>
        Possible = 1,

        /// <summary>
        /// The image must restart to complete the action.
        /// </summary>
        Required = 2,
    }

    /// <summary>
    /// Specifies the current release type of the package.
    /// </summary>
    public enum IxtelioDismReleaseType : int
    {
        CriticalUpdate = 0,
        Driver = 1,
        FeaturePack = 2,
        Hotfix = 3,
        SecurityUpdate = 4,
        SoftwareUpdate = 5,
        Update = 6,
        UpdateRollup = 7,
        LanguagePack = 8,
        Foundation = 9,
        ServicePack = 10,
        Product = 11,
        LocalPack = 12,
        Other = 13,
    }

    /// <summary>
    /// Specifies the processor architecture for the component.
    /// </summary>
    public enum IxtelioDismProcessorArchitecture : int
    {
        /// <summary>
        /// Architecture agnostic, such as font, asset, and so on.
        /// </summary>
        None = -1,

        /// <summary>
        /// Intel 32-bit (x86) architecture, such as a message catalog.
        /// </summary>
        Intel = 0,

        /// <summary>
        /// Intel 64-bit (IA64) architecture.
        /// </summary>
        IA64 = 6,

        /// <summary>
        /// AMD64 architecture.
        /// </summary>
        AMD64 = 9,
    }

    /// <summary>
    /// Specifies the state of the package or feature.
    /// </summary>
    public enum IxtelioDismPackageFeatureState : uint
    {
        /// <summary>
        /// If the feature is in  this state, there is no possibility of feature to 
        /// be installed on the machine.
        /// </summary>
        NotPresent = 0u,

        /// <summary>
        /// If the feature is in this state, it means that specific Feature was 
        /// installed by an installer and is pending a Remove
        /// </summary>
        UninstallPending = 1u,

        /// <summary>
        /// The feature is staged.
        /// </summary>
        Staged = 2u,

        /// <summary>
        /// The feature has been removed.
        /// </summary>
        Resolved = 3u,

        /// <summary>
        /// The feature has been removed.
        /// </summary>
        Removed = 3u,

        /// <summary>
        /// If the feature is in  this state, it means that Features is actually installed 
        /// on the machine.
        /// </summary>
        Installed = 4u,

        /// <summary>
        /// The feature is pending installation.
        /// </summary>
        InstallPending = 5u,

        /// <summary>
        /// The feature has been superseded.
        /// </summary>
        Superseded = 6u,

        /// <summary>
        /// The feature is partially installed.
        /// </summary>
        PartiallyInstalled = 7u,
    }

    /// <summary>
    /// Specifies the mounted image health state.
    /// </summary>
    public enum IxtelioDismImageHealthState : int
    {
        /// <summary>
        /// The image does not require any remediation.
        /// </summary>
        Healthy = 0,

        /// <summary>
        /// The image should be repaired.
        /// </summary>
        Repairable = 1,

        /// <summary>
        /// The image cannot be repaired and should be discarded.
        /// </summary>
        NonRepairable = 2,
    }

    /// <summary>
    /// Determines the currency of the mount.
    /// </summary>
    public enum IxtelioDismMountStatus : int
    {
        /// <summary>
        /// No further action is necessary. The image integrity and support data are valid.
        /// </summary>
        Ok = 0,

        /// <summary>
        /// Remounting the image is required to load the latest support data.
        /// </summary>
        NeedsRemount = 1,

        /// <summary>
        /// The image must be discarded.
        /// </summary>
        Invalid = 2,
    }

    /// <summary>
    /// Specifies options used when mounting an image.
    /// </summary>
    [Flags]
    public enum IxtelioDismMountImageOptions : uint
    {
        /// <summary>
        /// No options are required.
        /// </summary>
        None = 0u,

        /// <summary>
        /// Requests that image file backing storage will be optimized.
        /// </summary>
        Optimize = 2u,

        /// <summary>
        /// Requests that the content of the given image will have its integrity validated.
        /// </summary>
        CheckIntegrity = 4u,
    }

    /// <summary>
    /// Specifies the signature state of the driver.
    /// </summary>
    public enum IxtelioDismDriverSignature : int
    {
        Unknown = 0,
        Unsigned = 1,
        Signed = 2
    }

    /// <summary>
    /// 0 is the Yes value here, so a default-initialised field reads as ImageBootableYes, not
    /// Unknown.
    /// </summary>
    public enum IxtelioDismImageBootable : int
    {
        ImageBootableYes = 0,
        ImageBootableNo = 1,
        ImageBootableUnknown = 2
    }

    /// <summary>
    /// 0 is the installable value, so an unset field reads as FullyOfflineInstallable.
    /// </summary>
    public enum IxtelioDismFullyOfflineInstallableType : int
    {
        FullyOfflineInstallable = 0,
        FullyOfflineNotInstallable = 1,
        FullyOfflineInstallableUndetermined = 2
    }

    /// <summary>
    /// Specifies the image identifier (index or name)
    /// </summary>
    internal enum IxtelioDismImageIdentifier : int
    {
        ImageIndex = 0,
        ImageName = 1,
    }

    /// <summary>
    /// Specifies the package identifier (Path or Name)
    /// </summary>
    internal enum IxtelioDismPackageIdentifier : int
    {
        /// <summary>
        /// None is 0, so an unset package identifier means neither Name nor Path.
        /// </summary>
        None = 0, 
        Name = 1,
        Path = 2,
    }
}
