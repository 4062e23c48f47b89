/*
 * Parses the command line of a printer test tool and runs one command. It can list or probe USB
 * devices, compile a script and send its bytes over USB, serial or TCP, or print a sample ESC/POS
 * receipt or JPL label script. Main turns Run's outcome into an exit code: 0 on success, 2 with
 * the usage text when Run returns false, and 1 with only the message when an exception escapes.
 * Send returns false for a network target it cannot split, so that case also ends in usage.
 */
using System.IO.Ports;
using System.Net.Sockets;

namespace TsplTestTool;

internal static class Program
{
    /// <summary>
    /// The raw string keeps its first blank line and two spaces of indent per line, so the command
    /// list starts on the line below the localized prefix.
    /// </summary>
    private const string Commands = """

          TsplTestTool list
          TsplTestTool probe <device-path>
          TsplTestTool send <usb|network|serial> <target> <tspl|escpos|jpl> <script-file>
          TsplTestTool receipt <width-mm>
          TsplTestTool jpl <width-mm> <height-mm>
        """;

    public static int Main(string[] args)
    {
        try
        {
            if (Run(args))
            {
                return 0;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
        // Reached only when Run returns false: no case matched its argument pattern, or Send
        // refused the network target.
        Console.Error.WriteLine(UiText.Localize("用法：", "Usage:") + Commands);
        return 2;
    }

    private static bool Run(string[] args)
    {
        // With no arguments this is null and falls to default. Each case also demands an exact
        // argument count, so extra arguments give usage rather than being ignored.
        switch (args.FirstOrDefault()?.ToLowerInvariant())
        {
            case "list" when args.Length == 1:
                var devices = UsbDevices.List();
                foreach (var device in devices)
                {
                    // Tab-separated columns in a fixed order, one device per line, so the output
                    // can be split by other tools.
                    Console.WriteLine(string.Join('\t', device.Vid, device.Pid, device.Name, device.PrinterName, device.PortName, device.DevicePath));
                }
                if (devices.Count == 0)
                {
                    Console.WriteLine(UiText.Localize("没有找到 USB 打印机。", "No USB printer was found."));
                }
                return true;
            case "probe" when args.Length == 2:
                UsbDevices.Probe(args[1]);
                Console.WriteLine(UiText.Localize("USB 设备可以访问。", "The USB device is reachable."));
                return true;
            // Both names must parse before the script file is read. A numeric name such as "1"
            // passes Enum.TryParse but fails the name check, so it gives usage instead of picking
            // an enum value.
            case "send" when args.Length == 5 && TryParseName(args[1], out ConnKind conn) && TryParseName(args[3], out CommandKind kind):
                // Compile throws FormatException for a bad line, and Main reports its message with
                // exit code 1.
                var data = CommandScript.Compile(File.ReadAllText(args[4]), kind);
                if (!Send(conn, args[2], data))
                {
                    return false;
                }
                Console.WriteLine(UiText.Localize($"已发送 {data.Length} 字节。", $"Sent {data.Length} bytes."));
                return true;
            case "receipt" when args.Length == 2 && int.TryParse(args[1], out var width):
                Console.WriteLine(CommandScript.EscPosReceipt(width));
                return true;
            case "jpl" when args.Length == 3 && int.TryParse(args[1], out var labelWidth) && int.TryParse(args[2], out var labelHeight):
                Console.WriteLine(CommandScript.JplLabel(labelWidth, labelHeight));
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Only the enum's names, ignoring case; numbers and combined names are refused.
    /// </summary>
    private static bool TryParseName<T>(string text, out T value) where T : struct, Enum =>
        Enum.TryParse(text, true, out value) && Enum.GetNames<T>().Contains(text, StringComparer.OrdinalIgnoreCase);

    private static bool Send(ConnKind conn, string target, byte[] data)
    {
        if (conn == ConnKind.Usb)
        {
            UsbDevices.Send(target, data);
            return true;
        }
        if (conn == ConnKind.Serial)
        {
            // The port opens with SerialPort's default settings and is disposed, closing it, once
            // the write returns.
            using var serial = new SerialPort(target);
            serial.Open();
            serial.Write(data, 0, data.Length);
            return true;
        }
        // The network target is host:port, e.g. printer:9100 for the raw printing port.
        var colon = target.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(target[(colon + 1)..], out var port))
        {
            return false;
        }
        // Disposing the client closes the connection, which tells a receiver reading to the end
        // that the data is complete.
        using var client = new TcpClient(target[..colon], port);
        client.GetStream().Write(data);
        return true;
    }
}
