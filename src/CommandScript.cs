/*
 * Turns a text script into printer bytes, and builds sample scripts for ESC/POS receipts and JPL
 * labels. Compile reads each trimmed line, skips blanks and comment lines, and takes any line made
 * of two-digit hex tokens as raw bytes. In ESC/POS mode any other line becomes UTF-8 text followed
 * by a fixed three-byte sequence; in the other mode it is an error. The sample builders emit the
 * same line format Compile reads. JPL commands are built as byte arrays with little-endian 16-bit
 * fields and written out as hex lines.
 */
using System.Globalization;
using System.Text;

namespace TsplTestTool;

internal static class CommandScript
{
    static CommandScript()
    {
        // Runs once, when the class is first used, and makes code-page encodings available to
        // Encoding.GetEncoding for the whole process.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static byte[] Compile(string text, CommandKind kind)
    {
        var data = new List<byte>();
        // CRLF and lone CR are turned into LF first, so every line-ending style splits the same
        // way.
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("//", StringComparison.Ordinal))
            {
                continue;
            }

            // The hex check comes before the ESC/POS text case, so a line such as "AB CD" is sent
            // as two bytes even in ESC/POS mode, not as characters.
            if (TryParseHex(line, out var bytes))
            {
                data.AddRange(bytes);
                continue;
            }

            if (kind == CommandKind.EscPos)
            {
                data.AddRange(Encoding.UTF8.GetBytes(line));
                data.Add(0x1B); data.Add(0x4A); data.Add(0x40);
                continue;
            }

            // The error shows at most 48 characters of the line, plus "...".
            var preview = line.Length > 48 ? line[..48] + "..." : line;
            throw new FormatException(UiText.Localize("这一行不是十六进制字节：" + preview, "This line is not hex bytes: " + preview));
        }

        // A script with only blank or comment lines throws instead of returning an empty array.
        if (data.Count == 0) throw new FormatException(UiText.Localize("没有可发送的数据。", "There is nothing to send."));
        return data.ToArray();
    }

    public static string EscPosReceipt(int widthMm)
    {
        // Character columns per line: 42 at 80 mm and wider, otherwise 24.
        var width = widthMm >= 80 ? 42 : 24;
        var title = widthMm >= 80 ? "80mm RECEIPT" : "58mm RECEIPT";
        return string.Join('\n',
            $"# ESC/POS {widthMm}mm",
            "1B 40", "1B 61 01", title, "1B 61 00",
            new string('-', width),
            Columns("Tea", "1.00", width),
            new string('-', width),
            Columns("TOTAL", "1.00", width),
            "1B 61 01", "1D 68 50", "1D 77 02", "1D 48 02",
            "1D 6B 49 0C 7B 42 31 32 33 34 35 36 37 38 39 30",
            "1B 64 03", "1D 56 00");
    }

    public static string JplLabel(int widthMm, int heightMm)
    {
        var width = widthMm >= 80 ? 576 : 384;
        // Uses 8 dots per mm, so a 40 mm label is 320 dots high.
        var height = heightMm * 8;
        var lines = new List<string> { $"# JPL {widthMm} x {heightMm} mm", $"# page {width} x {height} dots", "1B 40", Hex(Page(width, height)), Hex(Text(16, 16, "JPL TEST")), Hex(Text(16, 48, $"{widthMm} x {heightMm} mm")), "1D 48 02", Hex(Code128(16, 96, "1234567890")), "1A 4F 00", "1B 69" };
        return string.Join('\n', lines);
    }

    private static string Columns(string left, string right, int width)
    {
        // With "TOTAL", "1.00" and width 24, the gap is 15, which makes the line exactly 24
        // characters. Long text still gets one space.
        var gap = Math.Max(1, width - left.Length - right.Length);
        return left + new string(' ', gap) + right;
    }

    private static byte[] Page(int width, int height)
    {
        var payload = new List<byte> { 0x1A, 0x5B, 0x01 };
        AddU16(payload, 0);
        AddU16(payload, 0);
        AddU16(payload, width);
        AddU16(payload, height);
        payload.Add(0);
        return payload.ToArray();
    }

    private static byte[] Text(int x, int y, string text)
    {
        var payload = new List<byte> { 0x1A, 0x54, 0x01 };
        AddU16(payload, x);
        AddU16(payload, y);
        AddU16(payload, 24);
        AddU16(payload, 0);
        payload.AddRange(Encoding.ASCII.GetBytes(text));
        payload.Add(0);
        return payload.ToArray();
    }

    private static byte[] Code128(int x, int y, string value)
    {
        var payload = new List<byte> { 0x1A, 0x30, 0x00 };
        AddU16(payload, x);
        AddU16(payload, y);
        payload.Add(8);
        payload.Add(64);
        payload.Add(2);
        payload.Add(0);
        payload.AddRange(Encoding.ASCII.GetBytes(value));
        payload.Add(0);
        return payload.ToArray();
    }

    private static void AddU16(List<byte> data, int value)
    {
        // Low byte first, so 384 is written as 80 01. Bits above 16 are dropped.
        data.Add((byte)(value & 0xFF));
        data.Add((byte)((value >> 8) & 0xFF));
    }

    private static string Hex(byte[] data)
    {
        return string.Join(" ", data.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
    }

    private static bool TryParseHex(string line, out byte[] bytes)
    {
        // A null separator splits on any whitespace, including tabs.
        var tokens = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var data = new List<byte>(tokens.Length);
        foreach (var token in tokens)
        {
            // Each token must be exactly two hex digits, so "A" or "0x1B" makes the whole line
            // fail.
            if (token.Length != 2 || !byte.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                bytes = Array.Empty<byte>();
                return false;
            }
            data.Add(value);
        }
        bytes = data.ToArray();
        return data.Count > 0;
    }
}
