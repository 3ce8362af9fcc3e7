// Stand-in for the result and session types of the Microsoft.Dism managed DISM API (Windows' DISM
// servicing stack), with the members that Norrano.Dism and the dism.exe stand-in read.
using System;
using System.Globalization;

namespace Microsoft.Dism
{
    /// <summary>
    /// One image of an image file, as read by DismApi.GetImageInfo.
    /// </summary>
    public sealed class DismImageInfo
    {
        public DismProcessorArchitecture Architecture { get; internal set; }

        public DismImageBootable Bootable { get; internal set; }

        public DismWimCustomizedInfo CustomizedInfo { get; internal set; }

        public CultureInfo DefaultLanguage { get; internal set; }

        public int DefaultLanguageIndex { get; internal set; }

        public string EditionId { get; internal set; }

        public string Hal { get; internal set; }

        public string ImageDescription { get; internal set; }

        public int ImageIndex { get; internal set; }

        public string ImageName { get; internal set; }

        public ulong ImageSize { get; internal set; }

        public DismImageType ImageType { get; internal set; }

        public string InstallationType { get; internal set; }

        public string ProductName { get; internal set; }

        public string ProductSuite { get; internal set; }

        public string ProductType { get; internal set; }

        public Version ProductVersion { get; internal set; }

        public int SpLevel { get; internal set; }

        public string SystemRoot { get; internal set; }
    }

    /// <summary>
    /// Counts and times of one image of a WIM file.
    /// </summary>
    public sealed class DismWimCustomizedInfo
    {
        public DateTime CreatedTime { get; internal set; }

        public long DirectoryCount { get; internal set; }

        public long FileCount { get; internal set; }

        public DateTime ModifiedTime { get; internal set; }

        public long Size { get; internal set; }
    }

    /// <summary>
    /// One recorded mount, as listed by DismApi.GetMountedImages.
    /// </summary>
    public sealed class DismMountedImageInfo
    {
        public string ImageFilePath { get; internal set; }

        public int ImageIndex { get; internal set; }

        public DismMountMode MountMode { get; internal set; }

        public string MountPath { get; internal set; }

        public DismMountStatus MountStatus { get; internal set; }
    }

    /// <summary>
    /// A servicing session over the image mounted at a folder; closed by DismApi.CloseSession.
    /// </summary>
    public sealed class DismSession
    {
        internal DismSession(DismMountedImageInfo mount)
        {
            Mount = mount;
        }

        internal bool IsClosed { get; set; }

        internal DismMountedImageInfo Mount { get; private set; }
    }
}
