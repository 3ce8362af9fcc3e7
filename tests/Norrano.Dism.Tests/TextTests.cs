/*
 * Checks how DISM's English text output becomes info objects: index lists, image details, WIM
 * counts and dates, and mounted-image listings. Each test builds output with Text and passes it to
 * a constructor, a converter, or the protected RetrieveIndexTable through a small subclass. The
 * assertions show which fields get filled and which keep a default when a value is missing,
 * unknown or cannot be parsed. Date parsing depends on the current culture, so one test pins it to
 * the invariant culture and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xunit;

namespace Norrano.Dism.Tests
{
    /// <summary>
    /// The rules by which DISM's English text becomes info objects.
    /// </summary>
    public class TextTests
    {
        /// <summary>
        /// The closing line of a successful DISM run; the converter test uses it to mark where a
        /// listing ends.
        /// </summary>
        private const string Success = "The operation completed successfully.";

        private static string Text(params string[] lines)
        {
            // Joined with Environment.NewLine so the text matches console output on the running
            // platform.
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Subclassing is needed only to reach the protected RetrieveIndexTable.
        /// </summary>
        private sealed class IndexReader : ImageManagementCommand
        {
            public List<int> Read(string outputText)
            {
                // Seeded with 7 so the tests show the method replaces the list instead of
                // appending to it.
                var indexTable = new List<int> { 7 };
                RetrieveIndexTable(outputText, ref indexTable);
                return indexTable;
            }
        }

        [Fact]
        public void RetrieveIndexTableTakesParsableIndexLines()
        {
            var reader = new IndexReader();

            // Only index lines whose value parses as a number count: "Index : 2 (x)" is skipped,
            // and "Name : index" does not count just because it contains the word.
            Assert.Equal(new[] { 1, 3 }, reader.Read(Text("Index : 1", "Name : index", "Index : 2 (x)", "Index : 3")));
            // A lower-case label with no spaces around the colon still yields index 4.
            Assert.Equal(new[] { 4 }, reader.Read(Text("image index:4")));
            Assert.Empty(reader.Read(Text("Name : First", Success)));
        }

        [Fact]
        public void ImageInfoReadsDetailText()
        {
            string text = Text(
                "Deployment Image Servicing and Management tool", "Version: 10.0.0.0", "",
                @"Details for image : C:\images\install.WIM", "", "Index : 2", "Name : Pro",
                "Description : Professional edition", "Size : 1,234,567 bytes", "Architecture : x86",
                "Hal : acpiapic", "Version : 10.0.19041", "ServicePack Level : 3", "Edition : Professional",
                "Installation : Client", "ProductType : WinNT", "ProductSuite : Terminal Server",
                "System Root : WINDOWS", "Directories : 12", "Files : 34", "Created : 2020/01/05 - 13:04:05",
                "Modified : 2020/01/06 - 08:00:00", "", Success);
            var info = new IxtelioDismImageInfo(text);
            // A second parse of the same text checks value equality and matching hash codes.
            var same = new IxtelioDismImageInfo(text);

            // The upper-case .WIM extension still gives the Wim type.
            Assert.Equal(IxtelioDismImageType.Wim, info.ImageType);
            Assert.Equal(2, info.ImageIndex);
            Assert.Equal("Pro", info.ImageName);
            Assert.Equal("Professional edition", info.ImageDescription);
            // "1,234,567 bytes" becomes 1234567: the separators and the unit are dropped.
            Assert.Equal(1234567UL, info.ImageSize);
            // "x86" is read as the Intel architecture.
            Assert.Equal(IxtelioDismProcessorArchitecture.Intel, info.Architecture);
            Assert.Equal("acpiapic", info.Hal);
            Assert.Equal(new Version(10, 0, 19041), info.ProductVersion);
            Assert.Equal(3, info.SpLevel);
            Assert.Equal("Professional", info.EditionId);
            Assert.Equal("Client", info.InstallationType);
            Assert.Equal("WinNT", info.ProductType);
            Assert.Equal("Terminal Server", info.ProductSuite);
            Assert.Equal("WINDOWS", info.SystemRoot);
            Assert.Equal(12, info.CustomizedInfo.DirectoryCount);
            Assert.Equal(34, info.CustomizedInfo.FileCount);
            // Read from the form year/month/day, a dash, then a 24-hour time.
            Assert.Equal(new DateTime(2020, 1, 5, 13, 4, 5), info.CustomizedInfo.CreatedTime);
            Assert.Equal(new DateTime(2020, 1, 6, 8, 0, 0), info.CustomizedInfo.ModifiedTime);
            Assert.Equal(info, same);
            Assert.Equal(info.GetHashCode(), same.GetHashCode());
        }

        [Fact]
        public void ImageInfoKeepsDefaultsForUndefinedUnknownAndUnparsableValues()
        {
            var info = new IxtelioDismImageInfo(Text(
                "Details for image : /images/install.esd", "Index : two", "Architecture : arm64", "Hal : <undefined>"));
            var broken = new IxtelioDismImageInfo(Text("Index : 1", "Version : ten"));

            // An .esd image path gives Unsupported.
            Assert.Equal(IxtelioDismImageType.Unsupported, info.ImageType);
            // An unparsable index gives -1, while text with no index line at all gives 0, as
            // checked below.
            Assert.Equal(-1, info.ImageIndex);
            Assert.Equal(IxtelioDismProcessorArchitecture.None, info.Architecture);
            // The "<undefined>" marker is read as an empty string.
            Assert.Equal(string.Empty, info.Hal);
            Assert.Equal(0, new IxtelioDismImageInfo(Text("Name : no index line")).ImageIndex);
            Assert.Equal(1, broken.ImageIndex);
            // This text has only an index and an unparsable version, and yields no customized info
            // at all.
            Assert.Null(broken.CustomizedInfo);
        }

        [Fact]
        public void CustomizedInfoReadsCountsAndEveryDateForm()
        {
            var previous = CultureInfo.CurrentCulture;
            // The invariant culture makes the AM/PM markers and the month-first date below parse
            // the same on any machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var info = new IxtelioDismWimCustomizedInfo(Text(
                    "Directories : 5", "Files : many", "Created : 2020/1/5 - PM 03:04:05",
                    "Modified : 1/7/2020 - 3:04:06 PM"));
                var dateOnly = new IxtelioDismWimCustomizedInfo(Text("Created : 2021/02/03", "Modified : 2021/2/4"));

                Assert.Equal(5, info.DirectoryCount);
                // An unparsable count falls back to 0, unlike an index, which falls back to -1.
                Assert.Equal(0, info.FileCount);
                // "PM 03:04:05" with the marker first becomes 15:04:05.
                Assert.Equal(new DateTime(2020, 1, 5, 15, 4, 5), info.CreatedTime);
                // The month-first form with the marker after the time also parses, giving 7
                // January.
                Assert.Equal(new DateTime(2020, 1, 7, 15, 4, 6), info.ModifiedTime);
                // Dates without a time part become midnight.
                Assert.Equal(new DateTime(2021, 2, 3), dateOnly.CreatedTime);
                Assert.Equal(new DateTime(2021, 2, 4), dateOnly.ModifiedTime);
            }
            finally
            {
                CultureInfo.CurrentCulture = previous;
            }
        }

        [Fact]
        public void MountedWimInfoReadsOneBlock()
        {
            var readWrite = new IxtelioMountedWimInfo(Text(
                "Mount Dir : /mnt/one", "Image File : /images/boot.wim", "Image Index : 2",
                "Mounted Read/Write : Yes", "Status : Ok"));
            var readOnly = new IxtelioMountedWimInfo(Text(
                "Mount Dir : /mnt/two", "Image Index : x", "Mounted Read/Write : No", "Status : Needs Remount"));

            Assert.Equal("/mnt/one", readWrite.MountDir);
            Assert.Equal("/images/boot.wim", readWrite.ImageFile);
            Assert.Equal(2, readWrite.ImageIndex);
            Assert.True(readWrite.MountedReadOrWrite);
            Assert.True(readWrite.Status);
            // "x" as an index gives -1, "No" gives false, and any status other than "Ok", such as
            // "Needs Remount", gives false.
            Assert.Equal(-1, readOnly.ImageIndex);
            Assert.False(readOnly.MountedReadOrWrite);
            Assert.False(readOnly.Status);
            // A missing Image File line leaves an empty string, not null.
            Assert.Equal(string.Empty, new IxtelioMountedWimInfo(Text("Image Index : 3")).ImageFile);
        }

        [Fact]
        public void ConverterSplitsBlocksAtStatusAndDropsUnparsedOnes()
        {
            var converter = new IxtelioMountedWimInfoConverter();
            var infos = new List<IxtelioMountedWimInfo>();
            string listing = Text(
                "Mounted images:", "", "Mount Dir : /mnt/one", "Image File : /a.wim", "Image Index : 1",
                "Mounted Read/Write : No", "Status : Ok", "", "Mount Dir : /mnt/bad", "Image Index : ?",
                "Status : Ok", "", "Mount Dir : /mnt/two", "Image File : /b.wim", "Image Index : 2",
                "Mounted Read/Write : Yes", "Status : Invalid", "", Success, "Mount Dir : /mnt/after",
                "Image Index : 3", "Status : Ok");

            // Blocks end at each Status line; the block with index "?" is dropped, and the block
            // after the success line is ignored.
            converter.ToInfo(listing, ref infos);

            Assert.Equal(new[] { "/mnt/one", "/mnt/two" }, infos.ConvertAll(info => info.MountDir));
            Assert.Equal(new[] { true, false }, infos.ConvertAll(info => info.Status));
            // The same list is reused and gets cleared; a listing with no success line yields no
            // entries, even for a complete block.
            converter.ToInfo(Text("Mount Dir : /mnt/one", "Image Index : 1", "Status : Ok"), ref infos);
            Assert.Empty(infos);
            // The no-mounts message gives an empty list.
            converter.ToInfo(Text("No mounted images found.", Success), ref infos);
            Assert.Empty(infos);
        }
    }
}
