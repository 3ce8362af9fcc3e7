/*
 * Parses and tests single lines of text: it takes the value after a label and separator, removes
 * one-character words from date-time text, checks for two fixed status messages, and moves a path
 * under a new root directory. Every method is static and keeps no state; the short ToRightHandSide
 * overload calls the long one and drops its found flag. Most bad or missing input gives an empty
 * string or false rather than an exception.
 */
using System;

using System.Linq;
using System.Threading.Tasks; //Task
using System.Diagnostics; //for the Debug.Print

namespace Norrano.Dism.Utilities
{
    public static class StringAid
    {
        /// <summary>
        /// Use this overload when the caller needs only the value; a missing label and a missing
        /// value both come back as an empty string.
        /// </summary>
        public static void ToRightHandSide(string oneLineText, string leftHandSide, string separatorText, out string pRightHandSide)
        {
            bool bFind = false;
            StringAid.ToRightHandSide(oneLineText, leftHandSide, separatorText, out bFind, out pRightHandSide);
            return;
        } //ToRightHandSide
    
        //output some portions of the oneLineText to pRightHandSide
        //excamples:
        //oneLineText="Capture Directory : C:\My Test\My Dism Dir";
        //leftHandSide="Capture Directory";
        //separatorText=":";
        //output pRightHandSide="C:\My Test\My Dism Dir";
        public static void ToRightHandSide(string oneLineText, string leftHandSide, string separatorText, out bool pbFoundleftHandSide, out string pRightHandSide)
        {
            int iIndex = 0;
            string sePortion = string.Empty;

            pbFoundleftHandSide = false;
            pRightHandSide = string.Empty;

            //check if input text is valid
            if (string.IsNullOrEmpty(oneLineText) ||
                string.IsNullOrWhiteSpace(oneLineText)
                )
            {
                return;
            }

            //check if attribute name/label is valid
            if (string.IsNullOrEmpty(leftHandSide) ||
                string.IsNullOrWhiteSpace(leftHandSide)
                )
            {
                return;
            }

            //check if attribute name/label exist
            if (oneLineText.Contains(leftHandSide))
            {
                // The flag is set as soon as the label appears anywhere in the line, so it stays
                // true even when the separator or the value is then missing.
                pbFoundleftHandSide = true;
            }
            else
            {
                return;
            }

            // The separator is looked for from the start of the whole line, not after the label,
            // so its first occurrence wins: in "Capture Directory : C:\My Test" with ":" it is
            // found at index 18, and the later drive colon stays in the value.
            try
            { 
                //find the separator
                iIndex = oneLineText.IndexOf(separatorText);
                //if separator not found
                if (iIndex == -1)
                {
                    return;
                }

                //get the portion of raw data we want
                sePortion = oneLineText.Substring(iIndex + 1); //start from (@: path + 1), get the rest of the string

                if (string.IsNullOrEmpty(sePortion) ||
                    string.IsNullOrWhiteSpace(sePortion)
                    )
                {
                    return;
                }

                // Trimming removes the space left between the separator and the value, so "Capture
                // Directory : C:\My Test" gives "C:\My Test".
                pRightHandSide = sePortion.Trim();
            }
            catch
            {
            }
        } //ToRightHandSide

        /// <summary>
        /// When the separator occurs, the line is split on single spaces and every empty or
        /// one-character piece is dropped; "2/14/2006 6:00:07 PM *" with "*" gives "2/14/2006
        /// 6:00:07 PM". A separator longer than one character is not removed this way.
        /// </summary>
        public static void RemoveToken4DateTime(string oneLineText, string separatorText, out string pNewText)
        {
            int iIndex = 0;
            string[] aSubStrings;
            string nText = string.Empty;

            pNewText = string.Empty;
            //check if input text is valid
            if (string.IsNullOrEmpty(oneLineText) ||
                string.IsNullOrWhiteSpace(oneLineText)
                )
            {
                return;
            }

            //find the separator
            iIndex = oneLineText.IndexOf(separatorText);
            //if separator not found
            if (iIndex == -1)
            {
                //not found, ex: that don't have token
                //input:  2/14/2006 6:00:07 PM
                //output: 2/14/2006 6:00:07 PM
                pNewText = oneLineText;
                return;
            }

            aSubStrings = oneLineText.Split(new string[] { " " }, StringSplitOptions.None);
            if (aSubStrings.Count() == 0)
            {
                return;
            }

            foreach (string aSubString in aSubStrings)
            {
                if (string.IsNullOrEmpty(aSubString) ||
                    string.IsNullOrWhiteSpace(aSubString) ||
                    aSubString.Length == 1
                    )
                {
                    continue;
                }

                if (string.IsNullOrEmpty(nText))
                {
                    nText = aSubString;
                }
                else
                {
                    // Pieces are joined again with one space each, so runs of spaces in the input
                    // become single spaces.
                    nText += string.Format(" {0}", aSubString);
                }
            } //end foreach

            if (string.IsNullOrEmpty(nText) ||
                string.IsNullOrWhiteSpace(nText)
                )
            {
                // If every piece was dropped, the input is returned as it was rather than an empty
                // string.
                pNewText = oneLineText;
                return;
            }

            //output: 2/14/2006 6:00:07 PM
            pNewText = nText.Trim();
        } //End RemoveToken4DateTime

        public static bool IsOperationCompletedSuccessfully(string oneLineText)
        {
            const string OpCompletedSuccessfully_string = "The operation completed successfully.";
            bool bResult = false;
            int iIndex = 0;

            //check if input text is valid
            if (string.IsNullOrEmpty(oneLineText) ||
                string.IsNullOrWhiteSpace(oneLineText)
                )
            {
                return bResult;
            }

            // The message may appear anywhere in the line, but the match is case-sensitive and
            // needs the closing period.
            iIndex = oneLineText.IndexOf(OpCompletedSuccessfully_string);
            bResult = iIndex >= 0;

            return bResult;
        }

        public static bool IsNoMountedImagesFound(string oneLineText)
        {
            const string NoMountedImagesFound_string = "No mounted images found.";
            bool bResult = false;
            int iIndex = 0;

            //check if input text is valid
            if (string.IsNullOrEmpty(oneLineText) ||
                string.IsNullOrWhiteSpace(oneLineText)
                )
            {
                return bResult;
            }

            // Like IsOperationCompletedSuccessfully, this looks for the exact message anywhere in
            // the line.
            iIndex = oneLineText.IndexOf(NoMountedImagesFound_string);
            bResult = iIndex >= 0;

            return bResult;
        }

        /// <summary>
        /// Moves a path under a new root: "C:\Data\a.txt" with "D:\Backup" splits into "C:", "Data"
        /// and "a.txt" and gives "D:\Backup\Data\a.txt". Both directory separator characters count.
        /// </summary>
        public static string CombinePaths(string sourcePath, string destinationRootPath)
        {
            string desPath = string.Empty;
            string[] aSubStrings = null;

            if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrWhiteSpace(sourcePath))
            {
                return desPath;
            }

            if (string.IsNullOrEmpty(destinationRootPath) || string.IsNullOrWhiteSpace(destinationRootPath))
            {
                return desPath;
            }

            aSubStrings = sourcePath.Split(new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar });
            if (aSubStrings.Count() == 0)
            {
                return desPath;
            }

            desPath = destinationRootPath;
            // The loop starts at 1, so the first segment is always dropped, whether it is a drive,
            // an empty root or a folder name of a relative path.
            for (int i = 1; i < aSubStrings.Count(); ++i)
            {
                desPath = System.IO.Path.Combine(desPath, aSubStrings[i]);
            }

            return desPath;
        } //End CombinePaths
	}
}
