/*
 * Runs each servicing job on a real WIM built by TestImage, once per back end chosen by the string
 * given to image.Open ("api", "command" or "commandex"), so every back end must give the same
 * results. Each test creates a disposable TestImage and opens a back end on it. It then calls
 * mount, driver and package, unmount, listing and cleanup in the order a user would. It checks
 * both the returned values and the files left in the mount folder or inside the image through
 * Paths(index). Failures are expected as false or empty lists, except in the api-only tests at the
 * end, which expect exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Norrano.Dism.Tests
{
    /// <summary>
    /// The jobs of each back end, run for real on a WIM through the stand-ins.
    /// </summary>
    public class JobTests
    {
        [Theory]
        [InlineData("api")]
        [InlineData("command")]
        [InlineData("commandex")]
        public void GetImageInfoListsEveryImage(string backEnd)
        {
            using var image = new TestImage();
            var infos = new List<IxtelioDismImageInfo>();

            // GetImageInfo fills the list passed by ref; the list starts empty, so every entry
            // must come from the image.
            image.Open(backEnd).GetImageInfo(ref infos);

            Assert.Equal(new[] { 1, 2 }, infos.Select(info => info.ImageIndex));
            Assert.Equal(new[] { "First", "Second" }, infos.Select(info => info.ImageName));
            Assert.Equal(new[] { "First image", "Second image" }, infos.Select(info => info.ImageDescription));
            Assert.Equal(new ulong[] { 11, 6 }, infos.Select(info => info.ImageSize));
            Assert.All(infos, info => Assert.Equal(IxtelioDismImageType.Wim, info.ImageType));
            // Counts are read through CustomizedInfo, so a back end that leaves it null fails here
            // with an exception instead of an assertion message.
            Assert.Equal(new long[] { 3, 1 }, infos.Select(info => info.CustomizedInfo.DirectoryCount));
            Assert.Equal(new long[] { 2, 1 }, infos.Select(info => info.CustomizedInfo.FileCount));
            // The image is built when the test runs, so the created time is checked against a
            // two-hour window around the current UTC time rather than an exact value.
            Assert.InRange(infos[0].CustomizedInfo.CreatedTime, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
        }

        [Theory]
        [InlineData("api")]
        [InlineData("command")]
        [InlineData("commandex")]
        public void MountReadWriteAddDriverListAndCommit(string backEnd)
        {
            using var image = new TestImage();
            var dism = image.Open(backEnd);
            // Write returns the path of the written file, and AddDriver gets that file's folder,
            // so the driver must be found by scanning the folder.
            string drivers = Path.GetDirectoryName(image.Write("drivers/net.inf", "[Version]"));
            var mounts = new List<IxtelioMountedWimInfo>();

            // A false third argument means read-write, as MountedReadOrWrite confirms below and
            // the read-only test shows by contrast.
            Assert.True(dism.MountImage(image.MountDir, 1, false));
            Assert.True(File.Exists(Path.Combine(image.MountDir, "readme.txt")));
            Assert.True(dism.AddDriver(image.MountDir, drivers, false, false));
            dism.GetMountedWimInfo(ref mounts);
            // Assert.Single also fails if any leftover mount is listed besides this one.
            var mount = Assert.Single(mounts);
            Assert.Equal(image.MountDir, mount.MountDir);
            Assert.Equal(image.ImageFile, mount.ImageFile);
            Assert.Equal(1, mount.ImageIndex);
            Assert.True(mount.MountedReadOrWrite);
            Assert.True(mount.Status);
            // True commits, so the checks below expect an emptied mount folder and the driver
            // written into image 1 as /Windows/INF/net.inf.
            Assert.True(dism.UnmountImage(image.MountDir, true));

            Assert.Empty(Directory.GetFileSystemEntries(image.MountDir));
            Assert.Contains("/Windows/INF/net.inf", image.Paths(1));
        }

        [Theory]
        [InlineData("api")]
        [InlineData("command")]
        [InlineData("commandex")]
        public void MountReadOnlyRefusesDriversAndDiscards(string backEnd)
        {
            using var image = new TestImage();
            var dism = image.Open(backEnd);
            string drivers = Path.GetDirectoryName(image.Write("drivers/net.inf", "[Version]"));
            // Taken before mounting, so the comparison at the end catches anything written back
            // into image 2.
            string[] before = image.Paths(2);

            Assert.True(dism.MountImage(image.MountDir, 2, true));
            // A file added to a read-only mount must not reach the image once the mount is
            // discarded.
            File.WriteAllText(Path.Combine(image.MountDir, "scratch.txt"), "changed");
            // Servicing a read-only mount is expected to return false rather than throw.
            Assert.False(dism.AddDriver(image.MountDir, drivers, false, false));
            // False discards changes; the unmount must still succeed and empty the folder.
            Assert.True(dism.UnmountImage(image.MountDir, false));

            Assert.Equal(before, image.Paths(2));
            Assert.Empty(Directory.GetFileSystemEntries(image.MountDir));
        }

        [Theory]
        [InlineData("api")]
        [InlineData("command")]
        [InlineData("commandex")]
        public void GuardsRejectBlankMountPathAndIndexZero(string backEnd)
        {
            using var image = new TestImage();
            var dism = image.Open(backEnd);

            // Whitespace and empty paths and index 0 are rejected before any mount happens, which
            // the empty-folder check at the end confirms.
            Assert.False(dism.MountImage(" ", 1, false));
            Assert.False(dism.MountImage(image.MountDir, 0, false));
            Assert.False(dism.UnmountImage(string.Empty, true));
            Assert.False(dism.AddDriver(" ", image.Root, false, false));
            Assert.Empty(Directory.GetFileSystemEntries(image.MountDir));
        }

        [Theory]
        [InlineData("api")]
        [InlineData("command")]
        [InlineData("commandex")]
        public void FailingServicingGivesFalse(string backEnd)
        {
            using var image = new TestImage();
            var dism = image.Open(backEnd);

            // The image holds only indexes 1 and 2, so index 9 fails, and with nothing mounted the
            // following unmount fails too.
            Assert.False(dism.MountImage(image.MountDir, 9, false));
            Assert.False(dism.UnmountImage(image.MountDir, true));
            Assert.True(dism.MountImage(image.MountDir, 1, false));
            // After a good mount, the missing driver and package files make the servicing step
            // itself fail rather than the argument guards.
            Assert.False(dism.AddDriver(image.MountDir, Path.Combine(image.Root, "missing.inf"), false, false));
            Assert.False(dism.AddPackage(image.MountDir, new List<string> { Path.Combine(image.Root, "missing.cab") }, false, false));
        }

        [Theory]
        [InlineData("api")]
        [InlineData("command")]
        [InlineData("commandex")]
        public void AddsSeveralDriversAndPackage(string backEnd)
        {
            using var image = new TestImage();
            var dism = image.Open(backEnd);
            string first = image.Write("drivers/a/first.inf", "[Version]");
            string second = image.Write("drivers/b/second.inf", "[Version]");
            string package = image.Write("update.cab", "package");

            Assert.True(dism.MountImage(image.MountDir, 2, false));
            // The list overload takes several driver folders in one call.
            Assert.True(dism.AddDriver(image.MountDir, new List<string> { Path.GetDirectoryName(first), Path.GetDirectoryName(second) }, true, false));
            // The committed package is expected under /Windows/servicing/Packages in image 2.
            Assert.True(dism.AddPackage(image.MountDir, new List<string> { package }, true, true));
            Assert.True(dism.UnmountImage(image.MountDir, true));

            string[] paths = image.Paths(2);
            Assert.Contains("/Windows/INF/first.inf", paths);
            Assert.Contains("/Windows/INF/second.inf", paths);
            Assert.Contains("/Windows/servicing/Packages/update.cab", paths);
        }

        [Theory]
        [InlineData("api")]
        [InlineData("command")]
        [InlineData("commandex")]
        public void CleanupDropsMountWhoseFolderIsGone(string backEnd)
        {
            using var image = new TestImage();
            var dism = image.Open(backEnd);
            var mounts = new List<IxtelioMountedWimInfo>();
            // Mounted read-only, so removing the folder leaves nothing that would need committing.
            Assert.True(dism.MountImage(image.MountDir, 1, true));
            // Deleting the mount folder directly leaves a mount record whose folder no longer
            // exists.
            Directory.Delete(image.MountDir, true);

            dism.GetMountedWimInfo(ref mounts);
            // The stale mount is still listed, but its Status reads false.
            Assert.False(Assert.Single(mounts).Status);
            // Only Cleanup removes the stale record, so the second listing comes back empty.
            dism.Cleanup();
            dism.GetMountedWimInfo(ref mounts);

            Assert.Empty(mounts);
        }

        [Theory]
        [InlineData("command")]
        [InlineData("commandex")]
        public void CommandListsNoMountsAndNoImagesOfMissingOrUnsupportedFile(string backEnd)
        {
            using var image = new TestImage();
            // Each list starts with one default entry, so the Assert.Empty checks prove the calls
            // clear the list rather than just not adding to it.
            var mounts = new List<IxtelioMountedWimInfo> { new IxtelioMountedWimInfo() };
            var infos = new List<IxtelioDismImageInfo> { new IxtelioDismImageInfo() };
            string esdFile = Path.ChangeExtension(image.ImageFile, ".esd");
            // The copy has the same bytes as the WIM and differs only in its file name, so an
            // empty result can come only from the name.
            File.Copy(image.ImageFile, esdFile);

            var dism = image.Open(backEnd);
            // Cleanup runs first so no leftover mount can appear in the listing.
            dism.Cleanup();
            dism.GetMountedWimInfo(ref mounts);
            // The command back ends give an empty list for a missing file, whereas the api back
            // end throws, which is why api is not among this test's cases.
            image.Open(backEnd, Path.Combine(image.Root, "missing.wim")).GetImageInfo(ref infos);
            Assert.Empty(mounts);
            Assert.Empty(infos);

            image.Open(backEnd, esdFile).GetImageInfo(ref infos);
            Assert.Empty(infos);
        }

        [Theory]
        [InlineData("api")]
        [InlineData("command")]
        [InlineData("commandex")]
        public void AddDriverSearchesSubfoldersOnlyWithRecurse(string backEnd)
        {
            using var image = new TestImage();
            var dism = image.Open(backEnd);
            string drivers = Path.Combine(image.Root, "drivers");
            // The driver sits one folder below drivers, not directly in it.
            image.Write("drivers/display/video.inf", "[Version]");
            Assert.True(dism.MountImage(image.MountDir, 1, false));

            // Without recursion the top folder holds no .inf and the call fails; with the last
            // flag true the subfolder driver is found and copied into Windows/INF.
            Assert.False(dism.AddDriver(image.MountDir, drivers, false, false));
            Assert.True(dism.AddDriver(image.MountDir, drivers, false, true));
            Assert.True(File.Exists(Path.Combine(image.MountDir, "Windows", "INF", "video.inf")));
        }

        [Theory]
        [InlineData("command")]
        [InlineData("commandex")]
        public void CommandHandlesPathsWithSpaces(string backEnd)
        {
            // The name passed here contains spaces, so the paths handed to the command line
            // contain spaces too.
            using var image = new TestImage("norrano space ");
            var dism = image.Open(backEnd);
            // The driver folder name has a space as well, and this time the .inf file path itself
            // is passed rather than its folder.
            string driver = image.Write("my drivers/net.inf", "[Version]");
            var infos = new List<IxtelioDismImageInfo>();

            dism.GetImageInfo(ref infos);
            Assert.Equal(2, infos.Count);
            Assert.True(dism.MountImage(image.MountDir, 1, false));
            Assert.True(dism.AddDriver(image.MountDir, driver, false, false));
            Assert.True(dism.UnmountImage(image.MountDir, true));
            Assert.Contains("/Windows/INF/net.inf", image.Paths(1));
        }

        [Fact]
        public void ApiShutsDownWhenTheLastInstanceIsDisposed()
        {
            using var image = new TestImage();
            var mounts = new List<IxtelioMountedWimInfo>();
            // Declared outside the using block so the disposed instance can still be checked
            // afterwards.
            ImageManagementApi dism;

            using (dism = new ImageManagementApi(image.ImageFile))
            {
                dism.GetMountedWimInfo(ref mounts);
            }

            Assert.True(dism.IsDisposed);
            // Calls on a disposed instance throw InvalidOperationException instead of returning a
            // result.
            Assert.Throws<InvalidOperationException>(() => dism.GetMountedWimInfo(ref mounts));

            // The survivor is still alive while a second instance is created and disposed, and its
            // later call must still work, so shutdown waits for the last instance.
            using var survivor = new ImageManagementApi(image.ImageFile);
            new ImageManagementApi(image.ImageFile).Dispose();
            survivor.GetMountedWimInfo(ref mounts);
        }

        [Fact]
        public void ApiGetImageInfoThrowsForMissingFile()
        {
            using var image = new TestImage();
            var infos = new List<IxtelioDismImageInfo>();

            var dism = image.Open("api", Path.Combine(image.Root, "missing.wim"));

            // Unlike the command back ends, the api back end throws FileNotFoundException for a
            // missing image file.
            Assert.Throws<FileNotFoundException>(() => dism.GetImageInfo(ref infos));
        }

        [Fact]
        public void ApiAddDriverFailsForFolderWithoutInf()
        {
            using var image = new TestImage();
            var dism = image.Open("api");
            Assert.True(dism.MountImage(image.MountDir, 1, false));

            Assert.False(dism.AddDriver(image.MountDir, Path.Combine(image.Root, "two"), false, false));
            // The failed call must not leave a Windows/INF folder behind in the mount.
            Assert.False(Directory.Exists(Path.Combine(image.MountDir, "Windows", "INF")));
        }
    }
}
