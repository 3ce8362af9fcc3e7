/*
 * Splits a mounted-image report into per-image text blocks and builds an IxtelioMountedWimInfo
 * from each. ToInfo checks the report through StringAid, calls ArrangeTextBlock to cut it at each
 * line containing "Status", then keeps the infos whose ImageIndex is not -1. Both methods clear
 * the caller's list first and swallow exceptions, so a failure leaves an empty or partial list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norrano.Dism.Utilities;

namespace Norrano.Dism
{
    /// <summary>
    /// Turns the mounted-image listing into one IxtelioMountedWimInfo per block of lines ending in
    /// a "Status" line.
    /// </summary>
    internal class IxtelioMountedWimInfoConverter
    {
        #region Field

        private const string STR_SEPARATOR = ":";

        // Common
        private const string STR_MOUNT_DIR = "Mount Dir";

        private const string STR_IMAGE_FILE = "Image File";
        private const string STR_IMAGE_INDEX = "Image Index";
        private const string STR_MOUNTED_READ_OR_WRITE = "Mounted Read/Write";
        private const string STR_STATUS = "Status";

        #endregion Field

        #region Method

        /// <summary>
        /// Returns with an empty list for blank text, for text StringAid does not report as
        /// completed successfully, or for text it reports as having no mounted images.
        /// </summary>
        public void ToInfo(string outputText, ref List<IxtelioMountedWimInfo> pIxtelioMountedWimInfos)
        {
            if (pIxtelioMountedWimInfos == null)
            {
                return;
            }

            if (pIxtelioMountedWimInfos.Count > 0)
            {
                pIxtelioMountedWimInfos.Clear();
            }

            if (string.IsNullOrEmpty(outputText) ||
                string.IsNullOrWhiteSpace(outputText))
            {
                return;
            }

            if (!StringAid.IsOperationCompletedSuccessfully(outputText))
            {
                return;
            }

            if (StringAid.IsNoMountedImagesFound(outputText))
            {
                return;
            }

            try
            {
                var collection = new List<string>();
                this.ArrangeTextBlock(outputText, ref collection);

                foreach (var item in collection)
                {
                    var current = new IxtelioMountedWimInfo(item);

                    // Blocks whose parsed index is -1 are dropped; an exception in any constructor
                    // keeps the infos added so far.
                    if (current.ImageIndex != -1)
                    {
                        pIxtelioMountedWimInfos.Add(current);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Repeats ToInfo's checks, so called on its own it gives the same empty result for blank,
        /// unsuccessful or empty reports.
        /// </summary>
        public void ArrangeTextBlock(string outputText, ref List<string> pTextBlocks)
        {
            var result = string.Empty;

            if (pTextBlocks == null)
            {
                return;
            }

            if (pTextBlocks.Count > 0)
            {
                pTextBlocks.Clear();
            }

            if (string.IsNullOrEmpty(outputText) ||
                string.IsNullOrWhiteSpace(outputText))
            {
                return;
            }

            if (!StringAid.IsOperationCompletedSuccessfully(outputText))
            {
                return;
            }

            if (StringAid.IsNoMountedImagesFound(outputText))
            {
                return;
            }
            var source = outputText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

            if (source.Count() == 0)
            {
                return;
            }

            try
            {
                for (int i = 0; i < source.Count(); i++)
                {
                    // Blank lines are left out, so no block contains one.
                    if (string.IsNullOrEmpty(source[i]) ||
                        string.IsNullOrWhiteSpace(source[i]))
                    {
                        continue;
                    }

                    // The completion line ends the scan; lines after it never join a block.
                    if (StringAid.IsOperationCompletedSuccessfully(source[i]))
                    {
                        break;
                    }

                    // save the text block with new line
                    result += string.Format("{0}{1}", source[i], Environment.NewLine);

                    // check the line for dividing the block of text

                    if (source[i].Contains(STR_STATUS))
                    {
                        // A line containing "Status" anywhere, compared case-sensitively, closes
                        // the current block. Example: Mount Dir, Image File, Image Index, Mounted
                        // Read/Write and Status lines give one five-line block, each line ending
                        // in Environment.NewLine; lines after the last Status line are never
                        // added.
                        pTextBlocks.Add(result);
                        result = string.Empty;
                    }
                }
            }
            catch
            {
            }
        }

        #endregion Method
    }
}
