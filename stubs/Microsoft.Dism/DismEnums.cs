// Stand-in for the enums of the Microsoft.Dism managed DISM API (Windows' DISM servicing stack),
// holding the members that Norrano.Dism and the dism.exe stand-in use. The numbers are those of
// the matching Ixtelio enums in Norrano.Dism, so a cast carries the value across.
namespace Microsoft.Dism
{
    /// <summary>
    /// How much the servicing stack logs; the stand-in keeps no log.
    /// </summary>
    public enum DismLogLevel : int
    {
        LogErrors = 0,
    }

    /// <summary>
    /// The processor architecture an image is built for.
    /// </summary>
    public enum DismProcessorArchitecture : int
    {
        None = -1,
        Intel = 0,
        IA64 = 6,
        AMD64 = 9,
    }

    /// <summary>
    /// Whether the image is the boot image of its file.
    /// </summary>
    public enum DismImageBootable : int
    {
        ImageBootableYes = 0,
        ImageBootableNo = 1,
    }

    /// <summary>
    /// The kind of file the image is stored in.
    /// </summary>
    public enum DismImageType : int
    {
        Wim = 0,
    }

    /// <summary>
    /// Whether a mounted image may be changed.
    /// </summary>
    public enum DismMountMode : uint
    {
        ReadWrite = 0u,
        ReadOnly = 1u,
    }

    /// <summary>
    /// Whether a recorded mount is usable.
    /// </summary>
    public enum DismMountStatus : int
    {
        Ok = 0,
        Invalid = 2,
    }
}
