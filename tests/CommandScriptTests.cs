/*
 * Checks CommandScript through the bytes it produces. Comments, blank lines and any line ending
 * are skipped, and hex lines become bytes. ESC/POS takes plain text lines while TSPL and JPL
 * refuse them, and the generated receipt and JPL label both compile.
 */
using System.Text;

namespace TsplTestTool.Tests;

public class CommandScriptTests
{
    [Fact]
    public void Compile_SkipsBlankLinesAndComments_WithAnyLineEnding()
    {
        // Lines starting with # or // are comments; \r\n, a lone \r and \n all end a line, and
        // spaces around the hex are trimmed.
        var data = CommandScript.Compile("# setup\r\n// reset\r\n\r\n  1B 40  \r1D 56 00\n", CommandKind.Tspl);

        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1D, 0x56, 0x00 }, data);
    }

    [Fact]
    public void Compile_EscPosTextLine_IsUtf8FollowedByFeed()
    {
        var data = CommandScript.Compile("1B 40\nTea é", CommandKind.EscPos);

        // The text is encoded as UTF-8, so é takes two bytes, and is followed by 1B 4A 40, ESC J
        // with 0x40, a print-and-feed in ESC/POS.
        Assert.Equal(new byte[] { 0x1B, 0x40 }.Concat(Encoding.UTF8.GetBytes("Tea é")).Concat(new byte[] { 0x1B, 0x4A, 0x40 }), data);
    }

    [Fact]
    public void Compile_TextLine_IsRefusedForTsplAndJpl_ShowingTheLineCut()
    {
        var shortError = Assert.Throws<FormatException>(() => CommandScript.Compile("1B 40\nSIZE 40 mm", CommandKind.Tspl));
        Assert.EndsWith("SIZE 40 mm", shortError.Message);

        // A 53-character line: the error quotes only its first 48 characters followed by "...",
        // while the short line above is quoted whole.
        var line = new string('A', 48) + "BCDEF";
        var longError = Assert.Throws<FormatException>(() => CommandScript.Compile(line, CommandKind.Jpl));
        Assert.EndsWith(new string('A', 48) + "...", longError.Message);
    }

    [Fact]
    public void Compile_OnlyComments_IsNothingToSend()
    {
        var error = Assert.Throws<FormatException>(() => CommandScript.Compile("# a\n// b\n", CommandKind.EscPos));

        // A script with only comments throws instead of returning an empty array.
        Assert.Equal("There is nothing to send.", error.Message);
    }

    [Theory]
    [InlineData(58, 24, "58mm RECEIPT")]
    [InlineData(80, 42, "80mm RECEIPT")]
    public void EscPosReceipt_CompilesWithItsRuleAndTitle(int widthMm, int rule, string title)
    {
        var script = CommandScript.EscPosReceipt(widthMm);
        var lines = script.Split('\n');

        Assert.NotEmpty(CommandScript.Compile(script, CommandKind.EscPos));
        // The dash rule is 24 long on 58 mm paper and 42 on 80 mm, and no other line starting with
        // a dash may have a different length.
        Assert.Contains(new string('-', rule), lines);
        Assert.DoesNotContain(lines, line => line.StartsWith('-') && line.Length != rule);
        Assert.Contains(title, lines);
    }

    [Theory]
    [InlineData(58, 40, 384)]
    [InlineData(80, 30, 576)]
    public void JplLabel_PageCarriesWidthAndHeightInDots(int widthMm, int heightMm, int width)
    {
        var data = CommandScript.Compile(CommandScript.JplLabel(widthMm, heightMm), CommandKind.Jpl);
        var height = heightMm * 8;
        // Width and height go low byte first: 384 dots becomes 80 01, and 40 mm × 8 = 320 dots
        // becomes 40 01.
        var page = new byte[] { 0x1A, 0x5B, 0x01, 0, 0, 0, 0, (byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), 0 };

        Assert.Equal(page, data.Skip(2).Take(page.Length));
    }
}
