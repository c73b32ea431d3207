using System;

namespace Core.NET
{
    public static class Branding
    {

        #region Enumerations

        public enum eProductType
        {
            Unknown = -1,
            SelrebexOffice = 1,
            SelrebexExpress,
            SelrebexPrintTracking,
            /// <summary>
            /// Shares the value of SelrebexPrintTracking, so both names compare equal and ToString
            /// may show either name for that value.
            /// </summary>
            SelrebexProfessional = SelrebexPrintTracking,
            /// <summary>
            /// Counting continues from the shared value 3, so this member is 4 and the next is 5;
            /// SelrebexExpress and SelrebexPrintTracking above are 2 and 3.
            /// </summary>
            ObrefenSecureAccess,
            ObrefenLeastCostRouting,
        };

        #endregion

        #region Constants

        /// <summary>
        /// Lowest bit of SupportedFeatures; IsGuestAcctFeatureSupported masks the loaded value with
        /// it.
        /// </summary>
        private const UInt32 EQBRAND_SUPPORTEDFEATURE_GUESTACCT = 0x00000001;

        /// <summary>
        /// LoadResources reads ID_ entries as raw data resources and IDS_ entries as string
        /// resources.
        /// </summary>
        private const int ID_PRODUCTTYPE = 100;

        private const int IDS_COMPANYSHORTNAME_FOR_REGISTRY = 225;
        private const int IDS_COMPANYSHORTNAME_FOR_FOLDER = 226;
        private const int IDS_COMPANYSHORTNAME_FOR_DISPLAY = 227;

        private const int IDS_PRODUCTNAME = 105;
        private const int IDS_COPYRIGHTINFO = 108;
        private const int IDS_PRODUCTLONGNAME_LINE1 = 117;
        private const int IDS_PRODUCTLONGNAME_LINE2 = 118;
        private const int ID_PNG_COMPANYLOGO = 200;
        private const int ID_PNG_PRODUCTLOGO = 211;
        private const int ID_ICO_FAVICON = 223;
        private const int ID_SUPPORTEDFEATURES = 308;

        public const string CompanyLogoContentType = "image/png";
        public const string ProductLogoContentType = "image/png";
        public const string FavIconContentType = "image/x-icon";

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Can be called again. A failed load then only resets ProductType, and leaves the strings,
        /// logos and mask from the earlier load in place.
        /// </summary>
        public static void Initialize(string resourceDllFullPath)
        {
            LoadResources(resourceDllFullPath);
        }

        #endregion

        #region Methods

        private static void LoadResources(string resourceDllFullPath)
        {
            using (new FunctionLogger())
            {
                TraceClientHelpers.LogInfo("Resource DLL path is \"" + resourceDllFullPath + "\"");

                using (ResourceLibrary rsrcLib = new ResourceLibrary())
                {
                    if (rsrcLib.Load(resourceDllFullPath))
                    {
                        // Reads the first four bytes in machine byte order. On a little-endian
                        // machine, bytes 01 00 00 00 give 1, which casts to SelrebexOffice. A
                        // number outside the enum is kept as is, and ToString prints it as a
                        // number.
                        Branding.ProductType = (eProductType)BitConverter.ToUInt32(
                            rsrcLib.GetRawResource(ID_PRODUCTTYPE, ResourceLibrary.ResourceType.RT_RCDATA),
                            0);

                        // The whole 32-bit mask is stored, and each feature check tests its own
                        // bit.
                        Branding.SupportedFeatures = BitConverter.ToUInt32(
                            rsrcLib.GetRawResource(ID_SUPPORTEDFEATURES, ResourceLibrary.ResourceType.RT_RCDATA),
                            0);

                        // Any of these strings that ends up null is replaced with "EMPTY" further
                        // down.
                        Branding.CompanyNameForRegistry = rsrcLib.GetStringResource(IDS_COMPANYSHORTNAME_FOR_REGISTRY);
                        Branding.CompanyNameForFolder = rsrcLib.GetStringResource(IDS_COMPANYSHORTNAME_FOR_FOLDER);
                        Branding.CompanyNameForDisplay = rsrcLib.GetStringResource(IDS_COMPANYSHORTNAME_FOR_DISPLAY);
                        Branding.ProductName = rsrcLib.GetStringResource(IDS_PRODUCTNAME);
                        Branding.ProductLongNameLine1 = rsrcLib.GetStringResource(IDS_PRODUCTLONGNAME_LINE1);
                        Branding.ProductLongNameLine2 = rsrcLib.GetStringResource(IDS_PRODUCTLONGNAME_LINE2);
                        Branding.CopyrightText = rsrcLib.GetStringResource(IDS_COPYRIGHTINFO);

                        // Images stay as raw bytes and are served with the ContentType constants
                        // above. They remain null if the DLL never loads.
                        Branding.CompanyLogo = rsrcLib.GetRawResource(ID_PNG_COMPANYLOGO, ResourceLibrary.ResourceType.RT_RCDATA);
                        Branding.ProductLogo = rsrcLib.GetRawResource(ID_PNG_PRODUCTLOGO, ResourceLibrary.ResourceType.RT_RCDATA);
                        Branding.FavIcon = rsrcLib.GetRawResource(ID_ICO_FAVICON, ResourceLibrary.ResourceType.RT_RCDATA);
                    }
                    else
                    {
                        TraceClientHelpers.LogError(@"Resource DLL could not be loaded");

                        // Only ProductType gets a fallback here. SupportedFeatures keeps its
                        // previous value, 0 on a first call, so IsGuestAcctFeatureSupported then
                        // returns false.
                        Branding.ProductType = eProductType.SelrebexOffice;
                    }
                }

                // Format "X" gives uppercase hex without padding, so a mask of 31 is logged as
                // 0x1F.
                TraceClientHelpers.LogInfo("Product type is \"" + Branding.ProductType.ToString() + "\", Supported features are 0x" + Branding.SupportedFeatures.ToString("X"));

                #region Patch strings

                // After this block every string property is non-null, whether the DLL failed to
                // load or a single resource was missing.
                if (Branding.CompanyNameForRegistry == null)
                {
                    Branding.CompanyNameForRegistry = "EMPTY";
                }
                if (Branding.CompanyNameForFolder == null)
                {
                    Branding.CompanyNameForFolder = "EMPTY";
                }
                if (Branding.CompanyNameForDisplay == null)
                {
                    Branding.CompanyNameForDisplay = "EMPTY";
                }
                if (Branding.ProductName == null)
                {
                    Branding.ProductName = "EMPTY";
                }
                if (Branding.ProductLongNameLine1 == null)
                {
                    Branding.ProductLongNameLine1 = "EMPTY";
                }
                if (Branding.ProductLongNameLine2 == null)
                {
                    Branding.ProductLongNameLine2 = "EMPTY";
                }
                if (Branding.CopyrightText == null)
                {
                    Branding.CopyrightText = "EMPTY";
                }

                #endregion
            }
        }

        #endregion

        #region Properties

        public static eProductType ProductType { get; private set; }

        public static UInt32 SupportedFeatures { get; private set; }

        #region Methods

        #region Methods that allow simple access to supported features

        /// <summary>
        /// Example: a mask of 0x5 gives 0x5 &amp; 0x1 = 1, so the result is true; 0x4 gives 0, so
        /// it is false.
        /// </summary>
        public static bool IsGuestAcctFeatureSupported()
        {
            using (new FunctionLogger())
            {
                return ((Core.NET.Branding.SupportedFeatures & EQBRAND_SUPPORTEDFEATURE_GUESTACCT) != 0);
            }
        }

        #endregion

        #endregion

        #region Logo

        public static byte[] CompanyLogo { get; private set; }

        public static byte[] ProductLogo { get; private set; }

        public static byte[] FavIcon { get; private set; }

        #endregion

        #region Strings

        public static string CompanyNameForRegistry { get; private set; }

        public static string CompanyNameForFolder { get; private set; }

        public static string CompanyNameForDisplay { get; private set; }

        public static string ProductName { get; private set; }

        public static string ProductLongNameLine1 { get; private set; }

        public static string ProductLongNameLine2 { get; private set; }

        public static string CopyrightText { get; private set; }

        #endregion

        #endregion
    }
}
