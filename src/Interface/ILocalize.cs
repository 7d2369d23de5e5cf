/*
 * Locale services a platform implements: the current culture, LCID, UI language, the format name,
 * the decimal and thousand separators, and SetLocale.
 */
using System.Globalization;

namespace ZennoRa.Interface
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale();
        int GetLCID();
        CultureInfo GetUILanguageName();
        string GetLocalFormatLCIDName();
        string GetDecimalSeperator();
        string GetThousandSeparator();
    }
}
