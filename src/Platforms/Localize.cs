/*
 * Maps the Android default locale to .NET cultures for ILocalize. GetCurrentCultureInfo and
 * SetLocale both cut the Java locale string, such as "en_US", down to its language part before
 * building a CultureInfo. SetLocale also makes that culture the thread's UI culture and reports it
 * as analytics events. If the culture can't be built, it falls back to "en" and logs the error.
 * GetLCID tries the full locale, then a fixed table keyed by the two-letter prefix, then 1033.
 */
using ZennoRa.Interface;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System.Globalization;

namespace ZennoRa.Platforms
{
    public class Localize : ILocalize
    {
        public CultureInfo GetCurrentCultureInfo()
        {
            Java.Util.Locale androidLocale; ;

            try
            {
                androidLocale = Java.Util.Locale.Default;

            }
            catch (Exception ex)
            {
                androidLocale = Java.Util.Locale.English;
            }


            // The language is everything before the first "-" or "_", e.g. "de_DE" has no "-",
            // finds "_" at 2 and gives "de". A string with no separator, such as "fr", is kept
            // whole.
            int index = androidLocale.ToString().IndexOf("-");
            string language = androidLocale.ToString();
            if(index < 0)
            {
                index = androidLocale.ToString().IndexOf("_");

            }
            // The test is greater than zero, so a separator at position 0 leaves the whole string.
            if (index > 0)
                language = androidLocale.ToString().Remove(index);

            

            Console.WriteLine($"android:{androidLocale}");
            Console.WriteLine($"net:{language}");


            Console.WriteLine("CurrentCulture: " +Thread.CurrentThread.CurrentCulture.ToString());
            Console.WriteLine("CurrentUICulture: " + Thread.CurrentThread.CurrentUICulture.ToString());
            // An unknown language name makes the CultureInfo constructor throw out of this method
            // to the caller.
            return new CultureInfo(language);
        }

        public void SetLocale()
        {

            Java.Util.Locale androidLocale;
            string defaultLanguage = string.Empty; 
            try
            {
                androidLocale  = Java.Util.Locale.Default;
                // The analytics events carry this string, and the catch below reuses it as context
                // for the error report.
                defaultLanguage = this.ToString(); 
                Analytics.TrackEvent("AndroidLocale", new Dictionary<string, string> {
                    {"App Default", defaultLanguage }
                });
            }
            catch (Exception ex)
            {
                androidLocale = Java.Util.Locale.English;
                defaultLanguage = this.ToString();
                Analytics.TrackEvent("AndroidLocale", new Dictionary<string, string> {
                    {"App Fallback", defaultLanguage }
                });
            }

            try
            {

                // Same trimming as GetCurrentCultureInfo, except "_" is tried before "-".
                int index = androidLocale.ToString().IndexOf("_");
                string language = androidLocale.ToString();
                if (index < 0)
                {
                    index = androidLocale.ToString().IndexOf("-");
                }
                if (index > 0)
                    language = androidLocale.ToString().Remove(index);

                CultureInfo cultureInfo = new CultureInfo(language);
                Console.WriteLine("**** SetLocale: " + cultureInfo.Name);

                // Only the UI culture is set; CurrentCulture, which drives number and date
                // formats, is left as it was.
                Thread.CurrentThread.CurrentUICulture = cultureInfo;
                Console.WriteLine("**** CurrentUICulture: " + Thread.CurrentThread.CurrentUICulture.ToString());


            }
            catch (Exception ex)
            {
                // If the culture can't be built, the UI culture falls back to "en" and the
                // exception is reported with the language captured above.
                var exDictionary = new Dictionary<string, string>() { { "SetLocale", defaultLanguage } };
                CultureInfo cultureInfo = new CultureInfo("en");
                Thread.CurrentThread.CurrentUICulture = cultureInfo;
                Crashes.TrackError(ex, exDictionary);
            }

        }

        public CultureInfo GetUILanguageName()
        {
            try
            {
                // Returns the calling thread's UI culture, which SetLocale sets when run on the
                // same thread.
                return CultureInfo.CurrentUICulture;
            }
            catch
            {
                return new CultureInfo("en-US");
            }

        }

        public string GetDecimalSeperator()
        {
            try
            {
                return "*";

            }
            catch
            {
                return ",";
            }


        }

        public string GetThousandSeparator()

        {

            try
            {
                return "*";
            }
            catch
            {
                return ".";
            }
        }


        public string GetLocalFormatLCIDName()
        {
            try
            {
                // A CultureInfo's ToString is its name, e.g. "en-US".
                return CultureInfo.CurrentUICulture.ToString(); 
            }
            catch
            {
                return new CultureInfo("en-US").ToString();
            }
        }


        public int GetLCID()
        {
            try
            {
                // Java separates with "_", e.g. "nb_NO", while CultureInfo expects "nb-NO".
                string newLocale = Java.Util.Locale.Default.ToString().Replace("_", "-");
                CultureInfo cultureInfo = new CultureInfo(newLocale);
                Console.WriteLine("**** SetLocale For LCID: " + cultureInfo.Name);
                return cultureInfo.LCID;
            }
            catch
            {
                try
                {
                    string newLocale = Java.Util.Locale.Default.ToString().Replace("_", "-");
                    // If the full name fails, the two-letter prefix picks a known culture, e.g.
                    // "sv-XX" gives prefix "sv" and then "sv-SE".
                    CultureInfo cultureInfo = new CultureInfo(GetFallbackLanguageName(newLocale));
                    Console.WriteLine("**** SetLocale For LCID: " + cultureInfo.Name);
                    return cultureInfo.LCID;
                }
                catch
                {
                    // 1033 is the LCID of en-US, the last resort.
                    return 1033;
                }
            }

        }

        /// <summary>
        /// Any prefix not in the table, including the empty string for short or null input, maps to
        /// "en-US".
        /// </summary>
        private string GetFallbackLanguageName(string languageName)
        {
            switch (LanguageStartsWith(languageName))
            {
                case "en":
                    return "en-US";
                case "da":
                    return "da-DK";
                case "nl":
                    return "nl-NL";
                case "fr":
                    return "fr-FR";
                case "de":
                    return "de-DE";
                case "es":
                    return "es-ES";
                case "it":
                    return "it-IT";
                case "sv":
                    return "sv-SE";
                case "nb":
                    return "nb-NO";
                default:
                    return "en-US";
            }
        }

        /// <summary>
        /// Returns the first two characters, e.g. "da-DK" gives "da". Null or a string shorter than
        /// two gives an empty string.
        /// </summary>
        private string LanguageStartsWith(string languageName)
        {
            if (languageName == null)
                return string.Empty;

            if(languageName.Length<2)
                return string.Empty;

            if(languageName.Length ==2)
                return languageName;

            return languageName.Remove(2);

        }
    }
}
