/*
 * Returns the Chinese text for any "zh" UI culture and the English text otherwise.
 */
using System.Globalization;

namespace TsplTestTool;

internal static class UiText
{
    public static string Localize(string chinese, string english) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? chinese : english;
}
