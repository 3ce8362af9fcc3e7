/*
 * Parses counts and dates out of report text line by line, trying the directories, files, created
 * and modified keys in that order through StringAid.ToRightHandSide and keeping the first value
 * found per line. Dates are tried against fixed invariant formats first and against the current
 * culture as a fallback. Equals and GetHashCode both use all five properties.
 */
using System;
using System.Globalization;
using System.Linq;
using Norrano.Dism.Utilities;

namespace Norrano.Dism
{
    /// <summary>
    /// Directory count, file count and dates taken from the same output text as
    /// IxtelioDismImageInfo, or copied from the servicing API.
    /// </summary>
    public sealed class IxtelioDismWimCustomizedInfo
    {
        #region Fields

        private const string STR_SEPARATOR = ":";

        // Common
        private const string STR_DIRECTORIES = "Directories";

        private const string STR_FILES = "Files";
        private const string STR_CREATED = "Created";
        private const string STR_MODIFIED = "Modified";

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Empty text makes the parser return at once, leaving zero counts, zero Size and
        /// DateTime.MinValue for both times; the object initializer in GetImageInfo then overwrites
        /// all five.
        /// </summary>
        public IxtelioDismWimCustomizedInfo()
            : this(string.Empty)
        {
        }

        public IxtelioDismWimCustomizedInfo(string outputText)
        {
            // The parse result is discarded. Size is never read from text, so it stays 0 unless
            // assigned.
            InitDisplayInformations(outputText);
        }

        #endregion Constructors

        #region Properties

        public DateTime CreatedTime { get; set; }

        public long DirectoryCount { get; set; }

        public long FileCount { get; set; }

        public DateTime ModifiedTime { get; set; }

        public long Size { get; set; }

        #endregion Properties

        #region Methods

        public override bool Equals(object obj)
        {
            return ((obj != null) && this.Equals(obj as IxtelioDismWimCustomizedInfo));
        }

        /// <summary>
        /// Returns false at the first of the five properties that differs. DateTime comparison uses
        /// ticks only, so times of different Kind with equal ticks count as equal.
        /// </summary>
        public bool Equals(IxtelioDismWimCustomizedInfo wimCustomizedInfo)
        {
            if (wimCustomizedInfo == null)
            {
                return false;
            }

            if (CreatedTime != wimCustomizedInfo.CreatedTime)
            {
                return false;
            }

            if (DirectoryCount != wimCustomizedInfo.DirectoryCount)
            {
                return false;
            }

            if (FileCount != wimCustomizedInfo.FileCount)
            {
                return false;
            }

            if (ModifiedTime != wimCustomizedInfo.ModifiedTime)
            {
                return false;
            }

            if (Size != wimCustomizedInfo.Size)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return
                CreatedTime.GetHashCode() ^
                DirectoryCount.GetHashCode() ^
                FileCount.GetHashCode() ^
                ModifiedTime.GetHashCode() ^
                Size.GetHashCode();
        }

        private bool InitDisplayInformations(string outputText)
        {
            bool bResult = false;

            // Tried with the invariant culture, where tt is AM or PM. Example: "2021/3/5 -
            // 14:07:09" matches a 24-hour pattern, "2021/03/05 - PM 02:07:09" matches a tt pattern
            // and gives 14:07:09, and a bare "2021/3/5" gives midnight.
            string[] formats = 
            { 
                "yyyy/M/d - tt hh:mm:ss", 
                "yyyy/MM/dd - tt hh:mm:ss", 
                "yyyy/MM/dd - HH:mm:ss", 
                "yyyy/M/d - HH:mm:ss",
                "yyyy/M/d",
                "yyyy/MM/dd"
            };
            string[] lines;
            bool bExist = false;
            string strValue = string.Empty;
            string trimmedText = string.Empty;
            long directoryCount = 0;
            long fileCount = 0;
            DateTime dateTime;

            if (string.IsNullOrEmpty(outputText) || string.IsNullOrWhiteSpace(outputText))
            {
                return bResult;
            }

            lines = outputText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

            if (lines.Count() == 0)
            {
                return bResult;
            }

            try
            {
                for (int i = 0; i < lines.Count(); i++)
                {
                    if (string.IsNullOrEmpty(lines[i]) || string.IsNullOrWhiteSpace(lines[i]))
                    {
                        continue;
                    }

                    // Same chain rule as in IxtelioDismImageInfo: a blank value with bExist set
                    // ends the lookups for the line, and only a key that was not found moves on to
                    // the next one.
                    StringAid.ToRightHandSide(lines[i], STR_DIRECTORIES, STR_SEPARATOR, out bExist, out strValue);

                    if (!string.IsNullOrEmpty(strValue) ||
                        !string.IsNullOrWhiteSpace(strValue))
                    {
                        // Reset to 0 before parsing; long.TryParse with default styles rejects
                        // group separators, so "1,234" gives 0 while "1234" gives 1234.
                        DirectoryCount = 0;

                        if (long.TryParse(strValue, out directoryCount))
                        {
                            DirectoryCount = directoryCount;
                        }
                    }
                    else if (!bExist)
                    {
                        StringAid.ToRightHandSide(lines[i], STR_FILES, STR_SEPARATOR, out bExist, out strValue);

                        if (!string.IsNullOrEmpty(strValue) ||
                            !string.IsNullOrWhiteSpace(strValue))
                        {
                            FileCount = 0;

                            if (long.TryParse(strValue, out fileCount))
                            {
                                FileCount = fileCount;
                            }
                        }
                        else if (!bExist)
                        {
                            StringAid.ToRightHandSide(lines[i], STR_CREATED, STR_SEPARATOR, out bExist, out strValue);

                            if (!string.IsNullOrEmpty(strValue) ||
                                !string.IsNullOrWhiteSpace(strValue))
                            {
                                if (DateTime.TryParseExact(strValue, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                                {
                                    CreatedTime = dateTime;
                                }
                                else
                                {
                                    // Fallback for other layouts: the value passes through
                                    // RemoveToken4DateTime with "-" and is parsed under the
                                    // current culture's rules, so the result can differ between
                                    // machines. If that also fails, CreatedTime keeps its previous
                                    // value.
                                    StringAid.RemoveToken4DateTime(strValue, "-", out trimmedText);

                                    if (DateTime.TryParse(trimmedText, out dateTime))
                                    {
                                        CreatedTime = dateTime;
                                    }
                                }
                            }
                            else if (!bExist)
                            {
                                StringAid.ToRightHandSide(lines[i], STR_MODIFIED, STR_SEPARATOR, out bExist, out strValue);

                                if (!string.IsNullOrEmpty(strValue) ||
                                    !string.IsNullOrWhiteSpace(strValue))
                                {
                                    if (DateTime.TryParseExact(strValue, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                                    {
                                        ModifiedTime = dateTime;
                                    }
                                    else
                                    {
                                        // Same fallback as for the creation time; ModifiedTime
                                        // keeps its previous value when both attempts fail.
                                        StringAid.RemoveToken4DateTime(strValue, "-", out trimmedText);

                                        if (DateTime.TryParse(trimmedText, out dateTime))
                                        {
                                            ModifiedTime = dateTime;
                                        }
                                    }
                                }
                                else if (!bExist)
                                {
                                    // finish parsing.
                                    continue;
                                }
                            }
                        }
                    }
                }

                bResult = true;
            }
            catch
            {
                // Any exception ends parsing; properties set from earlier lines remain.
                bResult = false;
            }

            return bResult;
        }

        #endregion Methods
    }
}
