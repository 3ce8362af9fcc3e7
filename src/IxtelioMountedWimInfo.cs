/*
 * Holds one mounted image's details, parsed from dism's text output: mount directory, image file,
 * index, read/write flag and status. The string constructor first resets every property to a
 * default, then, for non-blank text, runs InitDisplayInformations, which walks the text line by
 * line. For each line it tries the labels in a fixed order through StringAid.ToRightHandSide,
 * moving on to the next label only when the previous call returned no value and left bExist false.
 * Properties whose label never yields a value keep their defaults: empty strings, ImageIndex -1
 * and both flags false.
 */
namespace Norrano.Dism
{
    using System;
    using System.Linq;
    using Norrano.Dism.Utilities;

    public class IxtelioMountedWimInfo
    {
        // Seperator
        private const string STR_SEPARATOR = ":";
        // Mounted Information
        private const string STR_MOUNT_DIR = "Mount Dir";
        /// <summary>
        /// These labels are passed to StringAid.ToRightHandSide exactly as written; only the
        /// initial presence check on Mount Dir also tries a lower-case form.
        /// </summary>
        private const string STR_IMAGE_FILE = "Image File";
        private const string STR_IMAGE_INDEX = "Image Index";
        private const string STR_MOUNTED_READ_OR_WRITE = "Mounted Read/Write";

        private const string STR_STATUS = "Status";

        /// <summary>
        /// The parameterless form produces an object with only the defaults set.
        /// </summary>
        public IxtelioMountedWimInfo()
            : this(String.Empty)
        {
        }

        public IxtelioMountedWimInfo(string outputText)
        {
            // The defaults double as not-found markers; for example, ImageIndex -1 means no line
            // yielded a parsable index.
            MountDir = String.Empty;
            ImageFile = String.Empty;
            ImageIndex = -1;
            MountedReadOrWrite = false;
            Status = false;

            if (string.IsNullOrEmpty(outputText) || string.IsNullOrWhiteSpace(outputText))
            {
                return;
            }

            InitDisplayInformations(outputText);
        }

        public string MountDir { get; set; }
        public string ImageFile { get; set; }
        public int ImageIndex { get; set; }
        public bool MountedReadOrWrite { get; set; }
        public bool Status { get; set; }

        /// <summary>
        /// Each line that yields a value overwrites the matching property, so if the text describes
        /// several mounted images, the values from the last one win.
        /// </summary>
        private bool InitDisplayInformations(string outputText)
        {
            bool conversionSuccessful = false;

            string[] resultBuf = null;
            string target = STR_MOUNT_DIR;

            string value = String.Empty;
            int iValue = 0;
            bool bExist = false;

            if (string.IsNullOrEmpty(outputText) || string.IsNullOrWhiteSpace(outputText))
            {
                return conversionSuccessful;
            }

            // Text containing neither "Mount Dir" nor "mount dir" anywhere is not parsed, and
            // every default stays.
            if (!outputText.Contains(target))
            {
                target = target.ToLower();
                if (!outputText.Contains(target))
                {
                    return conversionSuccessful;
                }
            }

            resultBuf = outputText.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            if (resultBuf.Count() == 0)
            {
                return conversionSuccessful;
            }

            try
            {
                int resultBufCnt = resultBuf.Count(); // hold resultBuf.Count, as it will be called many times
                for (int i = 0; i < resultBufCnt; ++i)
                {
                    if (!string.IsNullOrEmpty(resultBuf[i]) && !string.IsNullOrWhiteSpace(resultBuf[i]))
                    {
                        // Mounted Information
                        StringAid.ToRightHandSide(resultBuf[i], STR_MOUNT_DIR, STR_SEPARATOR, out bExist, out value);
                        // The test passes for any non-empty value. When the call returns an empty
                        // value but sets bExist to true, the remaining labels are not tried for
                        // this line.
                        if (!string.IsNullOrEmpty(value) || !string.IsNullOrWhiteSpace(value))
                        {
                            this.MountDir = value;
                        }
                        else
                        {
                            if (!bExist)
                            {
                                // Image File : <path>\sources\boot.wim
                                StringAid.ToRightHandSide(resultBuf[i], STR_IMAGE_FILE, STR_SEPARATOR, out bExist, out value);
                                if (!string.IsNullOrEmpty(value) || !string.IsNullOrWhiteSpace(value))
                                {
                                    this.ImageFile = value;
                                }
                                else
                                {
                                    if (!bExist)
                                    {
                                        // Image Index : 1
                                        StringAid.ToRightHandSide(resultBuf[i], STR_IMAGE_INDEX, STR_SEPARATOR, out bExist, out value);
                                        if (!string.IsNullOrEmpty(value) || !string.IsNullOrWhiteSpace(value))
                                        {
                                            // ImageIndex is reset before TryParse, so a value of
                                            // "2" sets 2, while a value of "x" leaves -1 rather
                                            // than an earlier line's index.
                                            this.ImageIndex = -1;
                                            if (Int32.TryParse(value, out iValue))
                                            {
                                                this.ImageIndex = iValue;
                                            }
                                        }
                                        else
                                        {
                                            if (!bExist)
                                            {
                                                // Mounted Read/Write : No
                                                StringAid.ToRightHandSide(resultBuf[i], STR_MOUNTED_READ_OR_WRITE, STR_SEPARATOR, out bExist, out value);
                                                if (!string.IsNullOrEmpty(value) || !string.IsNullOrWhiteSpace(value))
                                                {
                                                    // The comparison ignores case: "Yes" or "YES" gives
                                                    // true, and any other non-empty value, such as "No",
                                                    // gives false.
                                                    if (string.Compare(value, "yes", true) == 0)
                                                    {
                                                        this.MountedReadOrWrite = true;
                                                    }
                                                    else
                                                    {
                                                        this.MountedReadOrWrite = false;
                                                    }
                                                }
                                                else
                                                {
                                                    if (!bExist)
                                                    {
                                                        // Status : OK
                                                        StringAid.ToRightHandSide(resultBuf[i], STR_STATUS, STR_SEPARATOR, out bExist, out value);
                                                        if (!string.IsNullOrEmpty(value) || !string.IsNullOrWhiteSpace(value))
                                                        {
                                                            // Status becomes true only for a value equal to "ok"
                                                            // ignoring case; any other non-empty value sets it
                                                            // false.
                                                            if (string.Compare(value, "ok", true) == 0)
                                                            {
                                                                this.Status = true;
                                                            }
                                                            else
                                                            {
                                                                // remounted is required.
                                                                this.Status = false;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // An exception on any line stops the parsing; properties set by earlier lines are
                // kept.
                conversionSuccessful = false;
            }

            return conversionSuccessful;
        }
    }
}
