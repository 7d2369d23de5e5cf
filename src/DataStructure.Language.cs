/*
 * Checks password strength, sends a change-password request as XML, converts between Windows LCID
 * numbers and culture-name strings, and reads company settings from a "CompanyValue" XML element.
 * ChangePasswordRequestAsync builds the request document, gets an access token, posts the XML to
 * the authentication service and returns whatever ParseChangePasswordRequest makes of the reply.
 * GetLanguageName and GetLCID are two hand-kept lookup tables that map in opposite directions.
 * ParseAndSetCompanyValueXML writes the company settings into shared static members, and one of
 * them, CompanyLanguage, is what GetcompanyLanguageNameShort later turns into a short language
 * code.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using static ZennoRa.Interface.WebServiceHelper;
using ZennoRa.Resx;

namespace ZennoRa
{
    internal static partial class DataStructure
    {
        /// <summary>
        /// Returns true only when the password has a digit, a letter, an uppercase letter and a
        /// character that is neither letter nor digit, contains no whitespace, and is at least 6
        /// characters long. For example, "Abc12!" passes and "abc12!" fails because it has no
        /// uppercase letter. Any exception, including a null password, gives false.
        /// </summary>
        public static bool IsValidPassword(string password)
        {
            try
            {
                // With a null password this call throws, and the catch below turns that into
                // false.
                var passwordChars = password.ToCharArray();
                var CheckNumbers = passwordChars.Any(ch => char.IsDigit(ch));
                var CheckLetters = passwordChars.Any(ch => char.IsLetter(ch));
                // Whitespace would also count as a non-letter-or-digit here, but CheckSpace
                // rejects it, so in practice this check needs a symbol or punctuation mark such as
                // '!' or '#'.
                var CheckSpecialCharacters = passwordChars.Any(ch => char.IsLetterOrDigit(ch) == false);
                // An uppercase letter is also a letter, so any password that passes this check
                // also passes CheckLetters.
                var CheckUpperCase = passwordChars.Any(ch => char.IsUpper(ch));
                var CheckSpace = !passwordChars.Any(ch => char.IsWhiteSpace(ch));
                // Length counts UTF-16 code units, so a character outside the Basic Multilingual
                // Plane counts as 2 toward the minimum of 6.
                var CheckLength = password.Length >= 6;

                // The checks are combined with &&, so one failed rule rejects the password.
                return (CheckNumbers && CheckLetters && CheckSpecialCharacters && CheckUpperCase && CheckSpace && CheckLength);

            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Builds a &lt;newpasswordrequest&gt; element with username, oldpassword, newpassword and
        /// newpasswordconfirmation children, and sends it only if a non-empty access token is
        /// available. Both new-password values are sent exactly as given; this method does not
        /// compare them. It returns either the string ParseChangePasswordRequest produces from the
        /// service reply, or a localized error message when no token can be obtained.
        /// </summary>
        public async static Task<string> ChangePasswordRequestAsync(string oldPassword, string newPassword1, string newPassword2)
        {
            XElement changePasswordXmlElem = new XElement("newpasswordrequest");
            XElement username = new XElement("username");
            XElement currentpassword = new XElement("oldpassword");
            XElement newpassword = new XElement("newpassword");
            XElement newpasswordconfirmation = new XElement("newpasswordconfirmation");

            // LINQ to XML escapes string content it adds, so passwords containing characters such
            // as '<' or '&' still produce well-formed XML.
            username.Add(AppUserId);
            currentpassword.Add(oldPassword);
            newpassword.Add(newPassword1);
            newpasswordconfirmation.Add(newPassword2);

            // The children are added in this order, so they appear in the request in the order
            // username, oldpassword, newpassword, newpasswordconfirmation.
            changePasswordXmlElem.Add(username);
            changePasswordXmlElem.Add(currentpassword);
            changePasswordXmlElem.Add(newpassword);
            changePasswordXmlElem.Add(newpasswordconfirmation);

            // The token is fetched after the XML is built. A null or empty token means no web call
            // is made at all.
            var accestoken = await GetAccessToken();
            if (!(string.IsNullOrEmpty(accestoken)))
            {
                // The endpoint path is appended to the configured authentication base URL.
                string ws = $"{WebDalrodexAuthenticationUrl}/api/v1/AppController/changepassword";
                // XElement.ToString() serializes with indentation. The request call is awaited and
                // its result goes straight to ParseChangePasswordRequest.
                return ParseChangePasswordRequest(await WebChangePasswordRequestAsync(changePasswordXmlElem.ToString(), ws, accestoken));
            }
            else
            {
                // Returned when no token is available, so callers get a message string rather than
                // an exception.
                return DalrodexResources.NewPasswordNotPossibleToAccessOnline_Err;
            }
        }

        /// <summary>
        /// Turns the company's LCID into a culture name and keeps only the part before the first
        /// hyphen. For example, 1031 gives "de-DE", which becomes "de". An unknown LCID falls back
        /// to "en-US" in GetLanguageName and so gives "en". A three-part name such as "Cy-az-AZ"
        /// (2092) gives "Cy", because the cut is made at the first hyphen.
        /// </summary>
        public static string GetcompanyLanguageNameShort()
        {
            string LanguageName = GetLanguageName(CompanyLanguage);
            // IndexOf returns -1 when there is no hyphen, and in that case the method falls back
            // to "en".
            int pos = LanguageName.IndexOf('-');
            if (pos >= 0)
                return (LanguageName.Remove(pos));
            else
                return "en";
        }
        /// <summary>
        /// Maps a Windows LCID to a culture-name string using a fixed switch. Names are returned
        /// exactly as written, including the "Cy-"/"Lt-" prefixed forms and "zh-CHS"/"zh-CHT".
        /// GetLCID maps the same strings back to numbers, so an entry added or changed here should
        /// be mirrored there to keep round trips consistent.
        /// </summary>
        public static string GetLanguageName(int lcid)
        {
            switch (lcid)
            {
                case 1078: return "af-ZA";
                case 1052: return "sq-AL";
                case 5121: return "ar-DZ";
                case 15361: return "ar-BH";
                case 3073: return "ar-EG";
                case 2049: return "ar-IQ";
                case 11265: return "ar-JO";
                case 13313: return "ar-KW";
                case 12289: return "ar-LB";
                case 4097: return "ar-LY";
                case 6145: return "ar-MA";
                case 8193: return "ar-OM";
                case 16385: return "ar-QA";
                case 1025: return "ar-SA";
                case 10241: return "ar-SY";
                case 7169: return "ar-TN";
                case 14337: return "ar-AE";
                case 9217: return "ar-YE";
                case 1067: return "hy-AM";
                case 2092: return "Cy-az-AZ";
                case 1068: return "Lt-az-AZ";
                case 1069: return "eu-ES";
                case 1059: return "be-BY";
                case 1026: return "bg-BG";
                case 1027: return "ca-ES";
                case 2052: return "zh-CN";
                case 3076: return "zh-HK";
                case 5124: return "zh-MO";
                case 4100: return "zh-SG";
                case 1028: return "zh-TW";
                case 4: return "zh-CHS";
                case 31748: return "zh-CHT";
                case 1050: return "hr-HR";
                case 1029: return "cs-CZ";
                case 1030: return "da-DK";
                case 1125: return "div-MV";
                case 2067: return "nl-BE";
                case 1043: return "nl-NL";
                case 3081: return "en-AU";
                case 10249: return "en-BZ";
                case 4105: return "en-CA";
                case 9225: return "en-CB";
                case 6153: return "en-IE";
                case 8201: return "en-JM";
                case 5129: return "en-NZ";
                case 13321: return "en-PH";
                case 7177: return "en-ZA";
                case 11273: return "en-TT";
                case 2057: return "en-GB";
                case 1033: return "en-US";
                case 12297: return "en-ZW";
                case 1061: return "et-EE";
                case 1080: return "fo-FO";
                case 1065: return "fa-IR";
                case 1035: return "fi-FI";
                case 2060: return "fr-BE";
                case 3084: return "fr-CA";
                case 1036: return "fr-FR";
                case 5132: return "fr-LU";
                case 6156: return "fr-MC";
                case 4108: return "fr-CH";
                case 1110: return "gl-ES";
                case 1079: return "ka-GE";
                case 3079: return "de-AT";
                case 1031: return "de-DE";
                case 5127: return "de-LI";
                case 4103: return "de-LU";
                case 2055: return "de-CH";
                case 1032: return "el-GR";
                case 1095: return "gu-IN";
                case 1037: return "he-IL";
                case 1081: return "hi-IN";
                case 1038: return "hu-HU";
                case 1039: return "is-IS";
                case 1057: return "id-ID";
                case 1040: return "it-IT";
                case 2064: return "it-CH";
                case 1041: return "ja-JP";
                case 1099: return "kn-IN";
                case 1087: return "kk-KZ";
                case 1111: return "kok-IN";
                case 1042: return "ko-KR";
                case 1088: return "ky-KZ";
                case 1062: return "lv-LV";
                case 1063: return "lt-LT";
                case 1071: return "mk-MK";
                case 2110: return "ms-BN";
                case 1086: return "ms-MY";
                case 1102: return "mr-IN";
                case 1104: return "mn-MN";
                case 1044: return "nb-NO";
                case 2068: return "nn-NO";
                case 1045: return "pl-PL";
                case 1046: return "pt-BR";
                case 2070: return "pt-PT";
                case 1094: return "pa-IN";
                case 1048: return "ro-RO";
                case 1049: return "ru-RU";
                case 1103: return "sa-IN";
                case 3098: return "Cy-sr-SP";
                case 2074: return "Lt-sr-SP";
                case 1051: return "sk-SK";
                case 1060: return "sl-SI";
                case 11274: return "es-AR";
                case 16394: return "es-BO";
                case 13322: return "es-CL";
                case 9226: return "es-CO";
                case 5130: return "es-CR";
                case 7178: return "es-DO";
                case 12298: return "es-EC";
                case 17418: return "es-SV";
                case 4106: return "es-GT";
                case 18442: return "es-HN";
                case 2058: return "es-MX";
                case 19466: return "es-NI";
                case 6154: return "es-PA";
                case 15370: return "es-PY";
                case 10250: return "es-PE";
                case 20490: return "es-PR";
                case 3082: return "es-ES";
                case 14346: return "es-UY";
                case 8202: return "es-VE";
                case 1089: return "sw-KE";
                case 2077: return "sv-FI";
                case 1053: return "sv-SE";
                case 1114: return "syr-SY";
                case 1097: return "ta-IN";
                case 1092: return "tt-RU";
                case 1098: return "te-IN";
                case 1054: return "th-TH";
                case 1055: return "tr-TR";
                case 1058: return "uk-UA";
                case 1056: return "ur-PK";
                case 2115: return "Cy-uz-UZ";
                case 1091: return "Lt-uz-UZ";
                case 1066: return "vi-VN";

                // Any LCID not listed, including 0 or a negative number, gives "en-US", the same
                // result as 1033.
                default: return "en-US";
            }
        }
        /// <summary>
        /// Maps a culture-name string back to an LCID with an exact, case-sensitive string switch.
        /// For example, "fr-CA" gives 3084, but "fr-ca", a neutral name like "fr", or null all fall
        /// through to the default.
        /// </summary>
        public static int GetLCID(string languagName)
        {
            switch (languagName)
            {
                case "af-ZA": return 1078;
                case "sq-AL": return 1052;
                case "ar-DZ": return 5121;
                case "ar-BH": return 15361;
                case "ar-EG": return 3073;
                case "ar-IQ": return 2049;
                case "ar-JO": return 11265;
                case "ar-KW": return 13313;
                case "ar-LB": return 12289;
                case "ar-LY": return 4097;
                case "ar-MA": return 6145;
                case "ar-OM": return 8193;
                case "ar-QA": return 16385;
                case "ar-SA": return 1025;
                case "ar-SY": return 10241;
                case "ar-TN": return 7169;
                case "ar-AE": return 14337;
                case "ar-YE": return 9217;
                case "hy-AM": return 1067;
                case "Cy-az-AZ": return 2092;
                case "Lt-az-AZ": return 1068;
                case "eu-ES": return 1069;
                case "be-BY": return 1059;
                case "bg-BG": return 1026;
                case "ca-ES": return 1027;
                case "zh-CN": return 2052;
                case "zh-HK": return 3076;
                case "zh-MO": return 5124;
                case "zh-SG": return 4100;
                case "zh-TW": return 1028;
                case "zh-CHS": return 4;
                case "zh-CHT": return 31748;
                case "hr-HR": return 1050;
                case "cs-CZ": return 1029;
                case "da-DK": return 1030;
                case "div-MV": return 1125;
                case "nl-BE": return 2067;
                case "nl-NL": return 1043;
                case "en-AU": return 3081;
                case "en-BZ": return 10249;
                case "en-CA": return 4105;
                case "en-CB": return 9225;
                case "en-IE": return 6153;
                case "en-JM": return 8201;
                case "en-NZ": return 5129;
                case "en-PH": return 13321;
                case "en-ZA": return 7177;
                case "en-TT": return 11273;
                case "en-GB": return 2057;
                case "en-US": return 1033;
                case "en-ZW": return 12297;
                case "et-EE": return 1061;
                case "fo-FO": return 1080;
                case "fa-IR": return 1065;
                case "fi-FI": return 1035;
                case "fr-BE": return 2060;
                case "fr-CA": return 3084;
                case "fr-FR": return 1036;
                case "fr-LU": return 5132;
                case "fr-MC": return 6156;
                case "fr-CH": return 4108;
                case "gl-ES": return 1110;
                case "ka-GE": return 1079;
                case "de-AT": return 3079;
                case "de-DE": return 1031;
                case "de-LI": return 5127;
                case "de-LU": return 4103;
                case "de-CH": return 2055;
                case "el-GR": return 1032;
                case "gu-IN": return 1095;
                case "he-IL": return 1037;
                case "hi-IN": return 1081;
                case "hu-HU": return 1038;
                case "is-IS": return 1039;
                case "id-ID": return 1057;
                case "it-IT": return 1040;
                case "it-CH": return 2064;
                case "ja-JP": return 1041;
                case "kn-IN": return 1099;
                case "kk-KZ": return 1087;
                case "kok-IN": return 1111;
                case "ko-KR": return 1042;
                case "ky-KZ": return 1088;
                case "lv-LV": return 1062;
                case "lt-LT": return 1063;
                case "mk-MK": return 1071;
                case "ms-BN": return 2110;
                case "ms-MY": return 1086;
                case "mr-IN": return 1102;
                case "mn-MN": return 1104;
                case "nb-NO": return 1044;
                case "nn-NO": return 2068;
                case "pl-PL": return 1045;
                case "pt-BR": return 1046;
                case "pt-PT": return 2070;
                case "pa-IN": return 1094;
                case "ro-RO": return 1048;
                case "ru-RU": return 1049;
                case "sa-IN": return 1103;
                case "Cy-sr-SP": return 3098;
                case "Lt-sr-SP": return 2074;
                case "sk-SK": return 1051;
                case "sl-SI": return 1060;
                case "es-AR": return 11274;
                case "es-BO": return 16394;
                case "es-CL": return 13322;
                case "es-CO": return 9226;
                case "es-CR": return 5130;
                case "es-DO": return 7178;
                case "es-EC": return 12298;
                case "es-SV": return 17418;
                case "es-GT": return 4106;
                case "es-HN": return 18442;
                case "es-MX": return 2058;
                case "es-NI": return 19466;
                case "es-PA": return 6154;
                case "es-PY": return 15370;
                case "es-PE": return 10250;
                case "es-PR": return 20490;
                case "es-ES": return 3082;
                case "es-UY": return 14346;
                case "es-VE": return 8202;
                case "sw-KE": return 1089;
                case "sv-FI": return 2077;
                case "sv-SE": return 1053;
                case "syr-SY": return 1114;
                case "ta-IN": return 1097;
                case "tt-RU": return 1092;
                case "te-IN": return 1098;
                case "th-TH": return 1054;
                case "tr-TR": return 1055;
                case "uk-UA": return 1058;
                case "ur-PK": return 1056;
                case "Cy-uz-UZ": return 2115;
                case "Lt-uz-UZ": return 1091;
                case "vi-VN": return 1066;
                // The fallback 1033 matches GetLanguageName's fallback "en-US", so unknown values
                // in either direction end up as US English.
                default: return 1033;
            }
        }
        /// <summary>
        /// Looks up the LCID of the current UI culture by its name. For example, a "de-DE" UI
        /// culture gives 1031. A neutral culture such as "de", or the invariant culture (whose name
        /// is an empty string), is not in the table and gives 1033.
        /// </summary>
        static int GetCurrentLCID()
        {
            return GetLCID(System.Globalization.CultureInfo.CurrentUICulture.ToString());
        }

        /// <summary>
        /// Produces a single empty element such as &lt;CompanyValue CompanyName="..."
        /// CompanyInfoURL="..." /&gt; and returns it as text. SetAttributeValue with a null value
        /// adds no attribute, so a null argument leaves that attribute out.
        /// </summary>
        private static string CreateCompanyValueXML(string companyName, string companyUrl)
        {
            XElement companyValue = new XElement("CompanyValue");
            companyValue.SetAttributeValue("CompanyName", companyName);
            companyValue.SetAttributeValue("CompanyInfoURL", companyUrl);

            return companyValue.ToString();
        }
           
        /// <summary>
        /// Reads company details from stored text that may or may not be CompanyValue XML. There
        /// are three outcomes. A CompanyValue root has its attributes read, with the defaults
        /// shown. A different well-formed root gives the whole input string as companyName, version
        /// "10000", and delegate attributes read from that root. Text that cannot be parsed gives
        /// the whole string as companyName, version "10000", and empty delegate values. Every path
        /// must assign all five out parameters, which is why each branch sets each one.
        /// </summary>
        public static void ParseCompanyValueXML(string companyValueXML, out string companyName, out string delegateName, out string delegateId, out string delegateGuid, out string companyVersion)
        {
            try
            {
                // XElement.Parse throws on plain text such as "Acme" and on null. Both cases go to
                // the catch, so "Acme" becomes the company name unchanged.
                XElement companyValue = XElement.Parse(companyValueXML);
                // The name comparison turns the string into an XName with no namespace, so a
                // CompanyValue root in a namespace does not match and goes to the else branch.
                if(companyValue.Name == "CompanyValue")
                {
                    companyName = ReadRegAttributeString(companyValue, "CompanyName", string.Empty);
                    delegateName = ReadRegAttributeString(companyValue, "DelegateForName", string.Empty);
                    delegateId = ReadRegAttributeString(companyValue, "DelegateForID", string.Empty);
                    delegateGuid = ReadRegAttributeString(companyValue, "DelegateForGUID", string.Empty);
                    // A missing Version attribute is given as "10000", the same value the other
                    // two branches use.
                    companyVersion = ReadRegAttributeString(companyValue, "Version", "10000");
                }
                else
                {
                    // The raw XML text itself, markup included, becomes the company name in this
                    // branch.
                    companyName = companyValueXML;
                    companyVersion = "10000";
                    delegateName = ReadRegAttributeString(companyValue, "DelegateForName", string.Empty);
                    delegateId = ReadRegAttributeString(companyValue, "DelegateForID", string.Empty);
                    delegateGuid = ReadRegAttributeString(companyValue, "DelegateForGUID", string.Empty);
                }
            }
            catch
            {
                // If the parse or any attribute read throws, all five outputs are reassigned here,
                // so values already set in the try block are overwritten.
                companyName = companyValueXML;
                companyVersion = "10000";
                delegateName = string.Empty;
                delegateId = string.Empty;
                delegateGuid = string.Empty;
            }
        }

        /// <summary>
        /// Parses CompanyValue XML and writes each attribute into the matching shared static
        /// setting, passing the default shown as the third argument of each read. A different root
        /// element changes nothing. An exception leaves the settings partly updated: fields
        /// assigned before the failure keep their new values and later ones keep their old values,
        /// because the catch is empty.
        /// </summary>
        public static void ParseAndSetCompanyValueXML(string companyValueXml)
        {
            try
            {
                XElement companyValue = XElement.Parse(companyValueXml);
                if (companyValue.Name == "CompanyValue")
                {
                    // The attribute name for the prefix comes from the CemPrefixPropertyName
                    // member, not from a literal.
                    CemUrlPrefix = ReadRegAttributeString(companyValue, CemPrefixPropertyName, string.Empty);
                    CurrentCompanyName = ReadRegAttributeString(companyValue, "CompanyName", string.Empty);
                    CompanyInfoUrl = ReadRegAttributeString(companyValue, "CompanyInfoURL", string.Empty);
                    MileageEnabled = ReadRegAttributeBool(companyValue, "MileageEnabled", false);
                    CompanyUserType = ReadRegAttributeInt(companyValue, "UserType", 0);
                    ExpenseEnabled = ReadRegAttributeBool(companyValue, "ExpenseEnabled", true);
                    SettlementEnabled = ReadRegAttributeBool(companyValue, "SettlementEnabled", false);
                    PerDiemEnabled = ReadRegAttributeBool(companyValue, "PerDiemEnabled", false);
                    PerDiemUserChoosesDeductions = ReadRegAttributeBool(companyValue, "PerDiemUserChoosesDeductions", false);
                    PDAccommodationDefaultChoice = ReadRegAttributeBool(companyValue, "PDAccommodationDefaultChoice", false);
                    PDEntertainmentDefaultChoice = ReadRegAttributeBool(companyValue, "PDEntertainmentDefaultChoice", false);
                    PDDrinksDefaultChoice = ReadRegAttributeBool(companyValue, "PDDrinksDefaultChoice", false);
                    PDTransportDefaultChoice = ReadRegAttributeBool(companyValue, "PDTransportDefaultChoice", false);
                    PDBreakfastDefaultChoice = ReadRegAttributeBool(companyValue, "PDBreakfastDefaultChoice", false);
                    PDLunchDefaultChoice = ReadRegAttributeBool(companyValue, "PDLunchDefaultChoice", false);
                    PDDinnerDefaultChoice = ReadRegAttributeBool(companyValue, "PDDinnerDefaultChoice", false);
                    AllowBrowse = ReadRegAttributeBool(companyValue, "AllowBrowse", true);
                    ShowApproved = ReadRegAttributeBool(companyValue, "ShowApproved", true);
                    ShowRejected = ReadRegAttributeBool(companyValue, "ShowRejected", true);
                    PictureSize = ReadRegAttributeInt(companyValue, "PictureSize", 1000);
                    // The distance and travel-time attribute names are taken from DataStructure
                    // constants, and both default to 0.
                    DistanceUnit = ReadRegAttributeInt(companyValue, DataStructure.MileageDistanceUnit_Exp, 0);
                    TravelTimeUnit = ReadRegAttributeInt(companyValue, DataStructure.MileageTravelTimeUnit_Exp, 0);
                    PictureQuality = ReadRegAttributeInt(companyValue, "PictureQuality", 100);
                    // CompanyLanguage holds an LCID (default 1033). GetcompanyLanguageNameShort
                    // later converts it through GetLanguageName.
                    CompanyLanguage = ReadRegAttributeInt(companyValue, "DefaultLCID", 1033);
                    // The version stays a string here and is passed to
                    // SetOnlineVersionFromNavVersion below.
                    NavisionVersion = ReadRegAttributeString(companyValue, "Version", "10000");
                    CorporateCreditCard = ReadRegAttributeBool(companyValue, "CorporateCreditCard", true);
                    AllowMileageAttachment = ReadRegAttributeBool(companyValue, "AllowMileageAttachment", false);
                    HistoryLengthInMonths = ReadRegAttributeInt(companyValue, "HistoryLengthInMonths", 0);
                    DelegateForId = ReadRegAttributeString(companyValue, "DelegateForID", string.Empty);
                    DelegateForName = ReadRegAttributeString(companyValue, "DelegateForName", string.Empty);
                    DelegateForGuid = ReadRegAttributeString(companyValue, "DelegateForGUID", string.Empty);
                    CompanyLogoUrl = ReadRegAttributeString(companyValue, "CompanyLogoUrl", string.Empty);
                    OnlyUseSettlement = ReadRegAttributeBool(companyValue, "OnlyUseSettlement", false);
                    AddressManagementEnabled = ReadRegAttributeBool(companyValue, "AddressManagementEnabled", false);
                    DefaultCurrency = DataStructure.ReadRegAttributeString(companyValue, "DefaultCurrency", string.Empty);
                    // The stored integer is cast straight to the enum with no range check, so a
                    // value with no matching enum member still gets through.
                    DataStructure.PreApprovalEnabled = (PreApprovalEnabledEnum)DataStructure.ReadRegAttributeInt(companyValue, "SettlementPreApprovalEnabled", 0);
                    UseOnlyDefaultCurrency = DataStructure.ReadRegAttributeBool(companyValue, "OnlyUseDefaultCurrency", false);
                    OcrKey = DataStructure.ReadRegAttributeString(companyValue, "OcrKey", string.Empty);
                    // This read defaults to -1, unlike the other integer reads, which default to
                    // 0, 100 or 1000.
                    MileageAttachmentExpectation = DataStructure.ReadRegAttributeInt(companyValue, "MileageAttachmentExpectation", -1);

                    // This runs only after all the attribute reads succeed. If App.ExpensesFolder
                    // or expenseInfoPart is null, the exception is swallowed and the later steps
                    // are skipped.
                    App.ExpensesFolder.expenseInfoPart.MileageEnabled = MileageEnabled;
                    // Called after NavisionVersion is assigned, so it sees the value just read.
                    SetOnlineVersionFromNavVersion(NavisionVersion);

                    // Set last, so the homepage grid is flagged for refresh only when every
                    // earlier step in this branch has completed without an exception.
                    App.ExpensesFolder.expenseInfoPart.UpdateHomepageGrid = true;
                }
            }
            catch
            {
            }

        }

    }
}
