/*
 * Holds the metadata of one image and can fill it by parsing report text, one field per line. The
 * constructor sets every field to an empty or default value, then, for non-blank text, runs the
 * parser, which tries a fixed sequence of keys against each line through StringAid.ToRightHandSide
 * and stores the first value found. After all lines are read, the same whole text goes to
 * IxtelioDismWimCustomizedInfo for counts and dates. Equals and GetHashCode compare field by field
 * so instances can be matched or used as dictionary keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Norrano.Dism.Utilities;

namespace Norrano.Dism
{
    public sealed class IxtelioDismImageInfo
    {
        #region Fields

        private const string STR_SEPARATOR = ":";

        // Common
        private const string STR_DETAIL_FOR_IMAGE = "Details for image";

        private const string STR_INDEX = "Index";
        private const string STR_NAME = "Name";
        private const string STR_DESCRIPTION = "Description";
        private const string STR_SIZE = "Size";
        private const string STR_ARCHITECTURE = "Architecture";
        private const string STR_HAL = "Hal";
        private const string STR_VERSION = "Version";
        private const string STR_SERVICEPACK_BUILD = "ServicePack Build";
        private const string STR_SERVICEPACK_LEVEL = "ServicePack Level";
        private const string STR_EDITION = "Edition";
        private const string STR_INSTALLATION = "Installation";
        private const string STR_PRODUCT_TYPE = "ProductType";
        private const string STR_PRODUCT_SUITE = "ProductSuite";
        private const string STR_SYSTEM_ROOT = "System Root";
        /// <summary>
        /// These four keys are not parsed in this class; the same output text is handed whole to
        /// IxtelioDismWimCustomizedInfo, which reads them.
        /// </summary>
        private const string STR_DIRECTORIES = "Directories";
        private const string STR_FILES = "Files";
        private const string STR_CREATED = "Created";
        private const string STR_MODIFIED = "Modified";
        private const string STR_LANGUAGES = "Languages";
        /// <summary>
        /// Created empty by the constructor and exposed through Languages, which returns this same
        /// list rather than a copy.
        /// </summary>
        private List<CultureInfo> m_languages;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Gives an object holding only the defaults: CustomizedInfo, DefaultLanguage and
        /// ProductVersion stay null because the constructor does not set them and the parser does
        /// not run.
        /// </summary>
        public IxtelioDismImageInfo()
            : this(string.Empty)
        {
        }

        public IxtelioDismImageInfo(string outputText)
        {
            m_languages = new List<CultureInfo>();

            Architecture = IxtelioDismProcessorArchitecture.None;
            Bootable = IxtelioDismImageBootable.ImageBootableUnknown;
            EditionId = string.Empty;
            Hal = string.Empty;
            ImageDescription = string.Empty;
            ImageIndex = 0;
            ImageName = string.Empty;
            ImageSize = 0;
            ImageType = IxtelioDismImageType.Unsupported;
            InstallationType = string.Empty;
            ProductName = string.Empty;
            ProductSuite = string.Empty;
            ProductType = string.Empty;
            SpLevel = 0;
            SystemRoot = string.Empty;

            // Blank text stops here, so the defaults above stand and CustomizedInfo is left null.
            if (string.IsNullOrEmpty(outputText) ||
                string.IsNullOrWhiteSpace(outputText))
            {
                return;
            }

            // The parser's bool result is dropped; a failed parse keeps whatever fields it set
            // before the failure, with the rest at their defaults.
            InitDisplayInformations(outputText);
        }

        #endregion Constructors

        #region Properties

        public IxtelioDismProcessorArchitecture Architecture { get; set; }

        public IxtelioDismImageBootable Bootable { get; set; }

        public IxtelioDismWimCustomizedInfo CustomizedInfo { get; set; }

        public CultureInfo DefaultLanguage { get; set; }

        public int DefaultLanguageIndex { get; set; }

        public string EditionId { get; set; }

        public string Hal { get; set; }

        public string ImageDescription { get; set; }

        public int ImageIndex { get; set; }

        public string ImageName { get; set; }

        public ulong ImageSize { get; set; }

        public IxtelioDismImageType ImageType { get; set; }

        public string InstallationType { get; set; }

        /// <summary>
        /// Typed as IEnumerable so callers cannot add through the property, but it hands out the
        /// list itself, not a snapshot.
        /// </summary>
        public IEnumerable<CultureInfo> Languages
        {
            get { return m_languages; }
        }

        public string ProductName { get; set; }

        public string ProductSuite { get; set; }

        public string ProductType { get; set; }

        public Version ProductVersion { get; set; }

        public int SpLevel { get; set; }

        public string SystemRoot { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Any object that is not an IxtelioDismImageInfo becomes null through the as cast and
        /// compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ((obj != null) && this.Equals(obj as IxtelioDismImageInfo));
        }

        /// <summary>
        /// Compares field by field and returns at the first difference. ImageName and
        /// DefaultLanguage are not compared, so two infos differing only there are equal; Languages
        /// must hold equal cultures in the same order.
        /// </summary>
        public bool Equals(IxtelioDismImageInfo imageInfo)
        {
            if (imageInfo == null)
            {
                return false;
            }

            if (Architecture != imageInfo.Architecture)
            {
                return false;
            }

            if (Bootable != imageInfo.Bootable)
            {
                return false;
            }

            // object.Equals treats two null values as equal and a null against a non-null as
            // unequal, and otherwise calls IxtelioDismWimCustomizedInfo.Equals.
            if (!object.Equals(CustomizedInfo, imageInfo.CustomizedInfo))
            {
                return false;
            }

            if (DefaultLanguageIndex != imageInfo.DefaultLanguageIndex)
            {
                return false;
            }

            if (EditionId != imageInfo.EditionId)
            {
                return false;
            }

            if (Hal != imageInfo.Hal)
            {
                return false;
            }

            if (ImageDescription != imageInfo.ImageDescription)
            {
                return false;
            }

            if (ImageIndex != imageInfo.ImageIndex)
            {
                return false;
            }

            if (ImageSize != imageInfo.ImageSize)
            {
                return false;
            }

            if (ImageType != imageInfo.ImageType)
            {
                return false;
            }

            if (InstallationType != imageInfo.InstallationType)
            {
                return false;
            }

            if (!Languages.SequenceEqual(imageInfo.Languages))
            {
                return false;
            }

            if (ProductName != imageInfo.ProductName)
            {
                return false;
            }

            if (ProductSuite != imageInfo.ProductSuite)
            {
                return false;
            }

            if (ProductType != imageInfo.ProductType)
            {
                return false;
            }

            // Version's != operator compares values, so two separately parsed 10.0.1 versions
            // count as equal, and so do two nulls.
            if (ProductVersion != imageInfo.ProductVersion)
            {
                return false;
            }

            if (SpLevel != imageInfo.SpLevel)
            {
                return false;
            }

            if (SystemRoot != imageInfo.SystemRoot)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// XOR of the field hashes, the languages' taken culture by culture as Equals compares them;
        /// empty and null strings both contribute 0, matching Equals which treats them as unequal
        /// only when they differ.
        /// </summary>
        public override int GetHashCode()
        {
            // XOR ignores order, so the language part is the same for any two equal sequences;
            // ImageName, ImageSize and DefaultLanguage add nothing, which still keeps hashes equal
            // whenever Equals is true.
            return
                Architecture.GetHashCode() ^
                Bootable.GetHashCode() ^
                (CustomizedInfo == null ? 0 : CustomizedInfo.GetHashCode()) ^
                DefaultLanguageIndex ^
                (string.IsNullOrEmpty(EditionId) ? 0 : EditionId.GetHashCode()) ^
                (string.IsNullOrEmpty(Hal) ? 0 : Hal.GetHashCode()) ^
                (string.IsNullOrEmpty(ImageDescription) ? 0 : ImageDescription.GetHashCode()) ^
                ImageIndex.GetHashCode() ^
                ImageType.GetHashCode() ^
                (string.IsNullOrEmpty(InstallationType) ? 0 : InstallationType.GetHashCode()) ^
                Languages.Aggregate(0, (hash, language) => hash ^ language.GetHashCode()) ^
                (string.IsNullOrEmpty(ProductName) ? 0 : ProductName.GetHashCode()) ^
                (string.IsNullOrEmpty(ProductSuite) ? 0 : ProductSuite.GetHashCode()) ^
                (string.IsNullOrEmpty(ProductType) ? 0 : ProductType.GetHashCode()) ^
                (ProductVersion == null ? 0 : ProductVersion.GetHashCode()) ^
                SpLevel.GetHashCode() ^
                (string.IsNullOrEmpty(SystemRoot) ? 0 : SystemRoot.GetHashCode());
        }

        /// <summary>
        /// Returns true when every line was read and CustomizedInfo was built; false for blank
        /// text, for text without "Index" or "index", or when anything in the loop throws. Each
        /// line is matched against the keys in a fixed order, and the first key that yields a value
        /// sets its field; a later line with the same key overwrites the earlier value.
        /// </summary>
        private bool InitDisplayInformations(string outputText)
        {
            bool bResult = false;

            string strToken = STR_INDEX;
            string[] lines;
            string strValue = string.Empty;
            int imageIndex = 0;
            ulong imageSize = 0;
            int firstIndex = 0;
            int lastIndex = 0;
            string strImageSize = string.Empty;
            bool bExist = false;

            if (string.IsNullOrEmpty(outputText) || string.IsNullOrWhiteSpace(outputText))
            {
                return bResult;
            }

            // A whole-text check for the index key, first as written and then in lower case; text
            // without either is not parsed at all. The lower-case form is used only for this
            // check, not for the per-line lookups.
            if (!outputText.Contains(strToken))
            {
                strToken = strToken.ToLower();

                if (!outputText.Contains(strToken))
                {
                    return bResult;
                }
            }

            // Splits only on Environment.NewLine, so text with other line endings, such as a bare
            // \n on Windows, stays a single line.
            lines = outputText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

            if (lines.Count() == 0)
            {
                return bResult;
            }

            try
            {
                for (int i = 0; i < lines.Count(); i++)
                {
                    // Blank lines are skipped before any key lookup.
                    if (string.IsNullOrEmpty(lines[i]) || string.IsNullOrWhiteSpace(lines[i]))
                    {
                        continue;
                    }

                    // Each lookup reports whether the key was found (bExist) and a value
                    // (strValue). A non-blank value sets the field and ends the chain; a found key
                    // with a blank value also ends it and leaves the field unchanged; only a key
                    // that was not found moves on to the next key.
                    StringAid.ToRightHandSide(lines[i], STR_DETAIL_FOR_IMAGE, STR_SEPARATOR, out bExist, out strValue);

                    if (!string.IsNullOrEmpty(strValue) ||
                        !string.IsNullOrWhiteSpace(strValue))
                    {
                        ImageType = IxtelioDismImageType.Unsupported;

                        // The value on this line is taken as the image path, and its extension
                        // decides the type, compared without case. Example: install.WIM gives .WIM
                        // and so Wim; a .vhdx or .esd file stays Unsupported.
                        strToken = Path.GetExtension(strValue);

                        if (!string.IsNullOrEmpty(strToken) && !string.IsNullOrWhiteSpace(strToken))
                        {
                            if (string.Compare(strToken, ".vhd", true) == 0)
                            {
                                ImageType = IxtelioDismImageType.Vhd;
                            }
                            else if (string.Compare(strToken, ".wim", true) == 0)
                            {
                                ImageType = IxtelioDismImageType.Wim;
                            }
                        }
                    }
                    else if (!bExist)
                    {
                        StringAid.ToRightHandSide(lines[i], STR_INDEX, STR_SEPARATOR, out bExist, out strValue);

                        if (!string.IsNullOrEmpty(strValue) ||
                            !string.IsNullOrWhiteSpace(strValue))
                        {
                            // Preset to -1 so an unreadable value is marked rather than left at 0:
                            // "3" gives 3, "three" leaves -1.
                            ImageIndex = -1;

                            if (int.TryParse(strValue, out imageIndex))
                            {
                                ImageIndex = imageIndex;
                            }
                        }
                        else if (!bExist)
                        {
                            StringAid.ToRightHandSide(lines[i], STR_NAME, STR_SEPARATOR, out bExist, out strValue);

                            if (!string.IsNullOrEmpty(strValue) ||
                                !string.IsNullOrWhiteSpace(strValue))
                            {
                                ImageName = strValue;
                            }
                            else if (!bExist)
                            {
                                StringAid.ToRightHandSide(lines[i], STR_DESCRIPTION, STR_SEPARATOR, out bExist, out strValue);

                                if (!string.IsNullOrEmpty(strValue) ||
                                    !string.IsNullOrWhiteSpace(strValue))
                                {
                                    ImageDescription = strValue;
                                }
                                else if (!bExist)
                                {
                                    StringAid.ToRightHandSide(lines[i], STR_SIZE, STR_SEPARATOR, out bExist, out strValue);

                                    if (!string.IsNullOrEmpty(strValue) ||
                                        !string.IsNullOrWhiteSpace(strValue))
                                    {
                                        // The number is taken from before "bytes", dropping the
                                        // one character just ahead of it. Example: "1,234,567
                                        // bytes" finds "bytes" at 10, keeps the first 9 characters
                                        // "1,234,567" and parses 1234567 with invariant thousands
                                        // separators. A value without "bytes" leaves ImageSize
                                        // unchanged.
                                        firstIndex = strValue.IndexOf(@"bytes");

                                        if (firstIndex != -1)
                                        {
                                            lastIndex = firstIndex - 1;
                                            strImageSize = strValue.Substring(0, lastIndex);

                                            if (ulong.TryParse(strImageSize, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out imageSize))
                                            {
                                                ImageSize = imageSize;
                                            }
                                        }
                                    }
                                    else if (!bExist)
                                    {
                                        StringAid.ToRightHandSide(lines[i], STR_ARCHITECTURE, STR_SEPARATOR, out bExist, out strValue);

                                        if (!string.IsNullOrEmpty(strValue) ||
                                            !string.IsNullOrWhiteSpace(strValue))
                                        {
                                            // Compared without case: "x64" gives AMD64, "x86"
                                            // gives Intel, and any other text, for example
                                            // "arm64", gives None.
                                            if (string.Compare(strValue, "x64", true) == 0)
                                            {
                                                Architecture = IxtelioDismProcessorArchitecture.AMD64;
                                            }
                                            else if (string.Compare(strValue, "x86", true) == 0)
                                            {
                                                Architecture = IxtelioDismProcessorArchitecture.Intel;
                                            }
                                            else
                                            {
                                                Architecture = IxtelioDismProcessorArchitecture.None;
                                            }
                                        }
                                        else if (!bExist)
                                        {
                                            StringAid.ToRightHandSide(lines[i], STR_HAL, STR_SEPARATOR, out bExist, out strValue);

                                            if (!string.IsNullOrEmpty(strValue) ||
                                                !string.IsNullOrWhiteSpace(strValue))
                                            {
                                                Hal = string.Empty;

                                                // The literal <undefined> stands for no value, so it
                                                // is stored as an empty string.
                                                if (string.Compare(strValue, "<undefined>", true) != 0)
                                                {
                                                    Hal = strValue;
                                                }
                                            }
                                            else if (!bExist)
                                            {
                                                // A "ServicePack Build" line matches no key and
                                                // falls through every branch.
                                                StringAid.ToRightHandSide(lines[i], STR_VERSION, STR_SEPARATOR, out bExist, out strValue);

                                                if (!string.IsNullOrEmpty(strValue) ||
                                                    !string.IsNullOrWhiteSpace(strValue))
                                                {
                                                    // new Version accepts text such as "10.0.19041.1"
                                                    // but throws on text such as "10.0 build 1"; the
                                                    // catch below then ends the whole parse, so later
                                                    // lines are skipped and CustomizedInfo stays unset.
                                                    ProductVersion = new Version(strValue);
                                                }
                                                else if (!bExist)
                                                {
                                                    StringAid.ToRightHandSide(lines[i], STR_SERVICEPACK_LEVEL, STR_SEPARATOR, out bExist, out strValue);

                                                    if (!string.IsNullOrEmpty(strValue) ||
                                                        !string.IsNullOrWhiteSpace(strValue))
                                                    {
                                                        // imageIndex is reused here as a scratch integer; a
                                                        // non-numeric level leaves SpLevel at its previous
                                                        // value.
                                                        if (int.TryParse(strValue, out imageIndex))
                                                        {
                                                            SpLevel = imageIndex;
                                                        }
                                                    }
                                                    else if (!bExist)
                                                    {
                                                        StringAid.ToRightHandSide(lines[i], STR_EDITION, STR_SEPARATOR, out bExist, out strValue);

                                                        if (!string.IsNullOrEmpty(strValue) ||
                                                            !string.IsNullOrWhiteSpace(strValue))
                                                        {
                                                            EditionId = strValue;
                                                        }
                                                        else if (!bExist)
                                                        {
                                                            StringAid.ToRightHandSide(lines[i], STR_INSTALLATION, STR_SEPARATOR, out bExist, out strValue);

                                                            if (!string.IsNullOrEmpty(strValue) ||
                                                                !string.IsNullOrWhiteSpace(strValue))
                                                            {
                                                                InstallationType = strValue;
                                                            }
                                                            else if (!bExist)
                                                            {
                                                                StringAid.ToRightHandSide(lines[i], STR_PRODUCT_TYPE, STR_SEPARATOR, out bExist, out strValue);

                                                                if (!string.IsNullOrEmpty(strValue) ||
                                                                    !string.IsNullOrWhiteSpace(strValue))
                                                                {
                                                                    ProductType = strValue;
                                                                }
                                                                else if (!bExist)
                                                                {
                                                                    StringAid.ToRightHandSide(lines[i], STR_PRODUCT_SUITE, STR_SEPARATOR, out bExist, out strValue);

                                                                    if (!string.IsNullOrEmpty(strValue) ||
                                                                        !string.IsNullOrWhiteSpace(strValue))
                                                                    {
                                                                        ProductSuite = strValue;
                                                                    }
                                                                    else if (!bExist)
                                                                    {
                                                                        StringAid.ToRightHandSide(lines[i], STR_SYSTEM_ROOT, STR_SEPARATOR, out bExist, out strValue);

                                                                        if (!string.IsNullOrEmpty(strValue) ||
                                                                            !string.IsNullOrWhiteSpace(strValue))
                                                                        {
                                                                            SystemRoot = strValue;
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

                // Built from the full text rather than from the lines above, and only once every
                // line has been parsed without an exception.
                CustomizedInfo = new IxtelioDismWimCustomizedInfo(outputText);
                bResult = true;
            }
            catch
            {
                // Any exception from a lookup or a conversion ends parsing at that line; fields
                // already set keep their values.
                bResult = false;
            }

            return bResult;
        }

        #endregion Methods
    }
}
