using System;
using System.Diagnostics;
using System.IO;

// The stand-ins keep one record of mounts for the whole machine, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Norrano.Dism.Tests
{
    /// <summary>
    /// A temp folder holding a two-image WIM made with wimlib-imagex and an empty mount folder;
    /// Dispose discards what is still mounted, shuts the back end down and deletes the folder.
    /// </summary>
    public sealed class TestImage : IDisposable
    {
        public TestImage(string folderName = "norrano-")
        {
            Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), folderName + Guid.NewGuid().ToString("N"))).FullName;
            Write("one/Windows/System32/kernel.dll", "kernel");
            Write("one/readme.txt", "first");
            Write("two/notes.txt", "second");
            ImageFile = Path.Combine(Root, "image.wim");
            Wimlib("capture", Path.Combine(Root, "one"), ImageFile, "First", "First image");
            Wimlib("append", Path.Combine(Root, "two"), ImageFile, "Second", "Second image");
            MountDir = Directory.CreateDirectory(Path.Combine(Root, "mount")).FullName;
        }

        public string Root { get; }

        public string ImageFile { get; }

        public string MountDir { get; }

        public ImageManagementBase BackEnd { get; private set; }

        /// <summary>
        /// The back end that the name picks, over imageFile or else this WIM.
        /// </summary>
        public ImageManagementBase Open(string backEnd, string imageFile = null)
        {
            imageFile ??= ImageFile;
            BackEnd = backEnd switch
            {
                "api" => new ImageManagementApi(imageFile),
                "command" => new ImageManagementCommand(imageFile),
                _ => new ImageManagementCommandEx(imageFile),
            };
            return BackEnd;
        }

        /// <summary>
        /// Writes text to a file below the temp folder and returns its full path.
        /// </summary>
        public string Write(string relativePath, string text)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The paths that image index of the WIM holds, as "wimlib-imagex dir" lists them.
        /// </summary>
        public string[] Paths(int index)
        {
            return Wimlib("dir", ImageFile, index.ToString())
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public static string Wimlib(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("wimlib-imagex", arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(startInfo);
            var errorText = process.StandardError.ReadToEndAsync();
            string outputText = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new IOException(errorText.Result);
            }

            return outputText;
        }

        public void Dispose()
        {
            if (BackEnd != null)
            {
                BackEnd.UnmountImage(MountDir, false);
                (BackEnd as ImageManagementApi)?.Dispose();
            }

            Directory.Delete(Root, true);
        }
    }
}
