/*
 * Checks the DiskAid drive helpers against the temp folder's drive root and an absent Q:\ drive.
 * Also checks the StringAid helpers that read DISM's "Name : value" lines, match its status
 * messages and rebase paths. Each test judges the helpers by their results alone.
 */
using System.IO;
using Norrano.Dism.Utilities;
using Xunit;

namespace Norrano.Dism.Tests
{
    /// <summary>
    /// The drive and text helpers.
    /// </summary>
    public class AidTests
    {
        [Fact]
        public void DriveMembersFindOnlyTheExactRootName()
        {
            string root = Path.GetPathRoot(Path.GetTempPath());
            long size = DiskAid.GetDriveSize(root);

            Assert.True(size > 0);
            Assert.Equal(root, DiskAid.GetDriveInfo(root).Name);
            // Expects the over-32G answer to follow whole GiB, found by integer division, with 31
            // as the bound: 33,285,996,544 bytes is exactly 31 GiB and counts, while one byte less
            // gives 30 and does not.
            Assert.Equal(size / (1024L * 1024L * 1024L) >= 31, DiskAid.IsDriveSizeOver32G(root));
            // Q:\ is taken as an absent drive. Both it and a blank name must give size 0, no
            // DriveInfo and false, rather than throwing.
            Assert.Equal(0, DiskAid.GetDriveSize("Q:\\"));
            Assert.Equal(0, DiskAid.GetDriveSize(" "));
            Assert.Null(DiskAid.GetDriveInfo("Q:\\"));
            Assert.False(DiskAid.IsDriveSizeOver32G("Q:\\"));
        }

        [Fact]
        public void FormatDrive4DiskpartRefusesBlankLetter()
        {
            Assert.False(DiskAid.FormatDrive4Diskpart(string.Empty));
        }

        [Fact]
        public void ToRightHandSideTakesTextAfterFirstSeparator()
        {
            StringAid.ToRightHandSide(@"Capture Directory : C:\My Test", "Capture Directory", ":", out bool bFound, out string value);
            Assert.True(bFound);
            Assert.Equal(@"C:\My Test", value);

            // The split is at the first separator in the whole line, not the one after the key:
            // "A:B : C" splits at index 1, leaving "B : C".
            StringAid.ToRightHandSide("A:B : C", "B", ":", out value);
            Assert.Equal("B : C", value);

            StringAid.ToRightHandSide("Status :", "Status", ":", out bFound, out value);
            Assert.True(bFound);
            Assert.Equal(string.Empty, value);

            // A missing key gives found false and an empty value, not null.
            StringAid.ToRightHandSide("Name : x", "Index", ":", out bFound, out value);
            Assert.False(bFound);
            Assert.Equal(string.Empty, value);
        }

        [Fact]
        public void RemoveToken4DateTimeDropsOneCharacterTokens()
        {
            StringAid.RemoveToken4DateTime("2/14/2006 - 6:00:07 PM", "-", out string text);
            Assert.Equal("2/14/2006 6:00:07 PM", text);

            StringAid.RemoveToken4DateTime("2/14/2006 6:00:07 PM", "-", out text);
            Assert.Equal("2/14/2006 6:00:07 PM", text);

            // The dash is dropped from a date-time text, but "a - b" is expected back unchanged,
            // and a blank input comes back empty.
            StringAid.RemoveToken4DateTime("a - b", "-", out text);
            Assert.Equal("a - b", text);

            StringAid.RemoveToken4DateTime(" ", "-", out text);
            Assert.Equal(string.Empty, text);
        }

        [Fact]
        public void StatusMessagesMatchExactly()
        {
            // The success text may sit among other lines but must match case exactly; null is
            // expected to give false, not an exception.
            Assert.True(StringAid.IsOperationCompletedSuccessfully("x\nThe operation completed successfully.\n"));
            Assert.False(StringAid.IsOperationCompletedSuccessfully("The operation completed Successfully."));
            Assert.True(StringAid.IsNoMountedImagesFound("No mounted images found."));
            Assert.False(StringAid.IsNoMountedImagesFound("no mounted images found."));
            Assert.False(StringAid.IsNoMountedImagesFound(null));
        }

        [Fact]
        public void CombinePathsDropsTheFirstSegment()
        {
            // The first segment, a drive such as C: or a plain name, is dropped and the rest is
            // joined under the base: "a/b" under "/x" gives /x/b. A blank base gives an empty
            // string.
            Assert.Equal(Path.Combine("/x", "a", "b"), StringAid.CombinePaths("C:/a/b", "/x"));
            Assert.Equal(Path.Combine("/x", "b"), StringAid.CombinePaths("a/b", "/x"));
            Assert.Equal(string.Empty, StringAid.CombinePaths("a/b", " "));
        }
    }
}
