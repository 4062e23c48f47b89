/*
 * Checks that Localize returns the Chinese string for a zh culture (zh-TW) and the English one for
 * any other (fr-FR). The UI culture is restored afterwards so that later tests keep their own.
 */
using System.Globalization;

namespace TsplTestTool.Tests;

public class UiTextTests
{
    [Fact]
    public void Localize_FollowsTheUiCulture()
    {
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("zh-TW");
            Assert.Equal("中文", UiText.Localize("中文", "English"));
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            Assert.Equal("English", UiText.Localize("中文", "English"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }
}
