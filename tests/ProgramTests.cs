/*
 * Drives Program.Main end to end with console output redirected, checking exit codes and messages.
 * The send tests check that exactly the bytes CommandScript compiles from a 58 mm receipt arrive
 * over a loopback TCP listener, a socat pseudo-terminal pair, and a plain file used as the USB
 * device. Each test gets its own temporary directory holding the receipt script, which is deleted
 * in Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TsplTestTool.Tests;

// Console output is captured, so the tests through Main stay in this one class, which xunit runs
// one test at a time. The USB tests need the kernel32 stand-in from stubs/ on LD_LIBRARY_PATH.
public class ProgramTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly string script;
    private readonly byte[] expected;

    public ProgramTests()
    {
        var receipt = CommandScript.EscPosReceipt(58);
        script = Path.Combine(dir, "receipt.txt");
        File.WriteAllText(script, receipt);
        // Compiled from the same text written to disk, so it equals what send reads back from the
        // file.
        expected = CommandScript.Compile(receipt, CommandKind.EscPos);
    }

    public void Dispose() => Directory.Delete(dir, true);

    private static (int Code, string Output, string Error) Run(params string[] args)
    {
        // The original writers are restored in finally, even if Main throws, so later output does
        // not go to this call's StringWriter.
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (Program.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Fact]
    public async Task SendNetwork_DeliversTheCompiledBytes()
    {
        // Port 0 lets the system choose a free port, which is then read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var received = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var copy = new MemoryStream();
            // CopyTo returns only when the tool closes the connection, so the task yields the
            // whole payload.
            client.GetStream().CopyTo(copy);
            return copy.ToArray();
        });

        // Mixed-case names check that the connection and language are parsed ignoring case.
        var (code, output, _) = Run("send", "Network", $"127.0.0.1:{port}", "ESCPOS", script);

        Assert.Equal(0, code);
        Assert.Contains($"Sent {expected.Length} bytes.", output);
        Assert.Equal(expected, await received.WaitAsync(TimeSpan.FromSeconds(10)));
        listener.Stop();
    }

    [Fact]
    public async Task SendSerial_DeliversTheCompiledBytesAtTheOtherEnd()
    {
        var (near, far) = (Path.Combine(dir, "near"), Path.Combine(dir, "far"));
        // socat links two raw pseudo-terminals at near and far, so bytes written to near come out
        // at far.
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={near} pty,raw,echo=0,link={far}");
        try
        {
            // Waits up to 100 × 50 ms = 5 s for both links to appear.
            for (var wait = 0; wait < 100 && !(File.Exists(near) && File.Exists(far)); wait++)
            {
                await Task.Delay(50);
            }
            using var other = new FileStream(far, FileMode.Open, FileAccess.Read);
            var buffer = new byte[expected.Length];
            // The read starts before the send and blocks until exactly expected.Length bytes have
            // arrived.
            var received = Task.Run(() => other.ReadExactly(buffer));

            Assert.Equal(0, Run("send", "serial", near, "escpos", script).Code);
            await received.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(expected, buffer);
        }
        finally
        {
            socat.Kill();
        }
    }

    [Fact]
    public void SendUsb_WritesTheCompiledBytesToTheDevice()
    {
        var device = Path.Combine(dir, "lp0");
        // An empty file serves as the device path, so afterwards it holds exactly the bytes
        // written to it.
        File.WriteAllBytes(device, Array.Empty<byte>());

        Assert.Equal(0, Run("send", "usb", device, "escpos", script).Code);
        Assert.Equal(expected, File.ReadAllBytes(device));
    }

    [Fact]
    public void Probe_ReportsMissingDeviceAndMissingPath()
    {
        // Exit code 1 with a message shows that Probe throws for both a nonexistent path and an
        // empty one.
        var missing = Run("probe", Path.Combine(dir, "missing"));
        Assert.Equal(1, missing.Code);
        Assert.Contains("The USB device is not connected.", missing.Error);

        var empty = Run("probe", "");
        Assert.Equal(1, empty.Code);
        Assert.Contains("No USB device path is available.", empty.Error);
    }

    [Theory]
    [InlineData("EscPos", "receipt", "80")]
    [InlineData("Jpl", "JPL", "58", "40")]
    public void Samples_PrintScriptsThatCompile(string kind, params string[] args)
    {
        var (code, output, _) = Run(args);

        Assert.Equal(0, code);
        Assert.NotEmpty(CommandScript.Compile(output, Enum.Parse<CommandKind>(kind)));
    }

    [Theory]
    [InlineData("print")]
    [InlineData("receipt", "wide")]
    [InlineData("send", "1", "COM3", "escpos", "receipt.txt")]
    [InlineData("send", "network", "printer", "escpos", "receipt.txt")]
    public void WrongArguments_GiveUsageAndExitCode2(params string[] args)
    {
        if (args.Length == 5)
        {
            // Uses a real script path so that the failure comes from the arguments and not from a
            // missing file, which would give exit code 1.
            args[4] = script;
        }
        var (code, _, error) = Run(args);

        Assert.Equal(2, code);
        Assert.StartsWith("Usage:", error);
    }

    [Fact]
    public void CompileError_GivesItsMessageAndExitCode1()
    {
        // Compile runs before Send, so the refused text line fails with exit code 1 before port 9
        // is ever contacted.
        File.WriteAllText(script, "SIZE 40 mm");

        var (code, _, error) = Run("send", "network", "127.0.0.1:9", "tspl", script);

        Assert.Equal(1, code);
        Assert.Contains("This line is not hex bytes: SIZE 40 mm", error);
    }
}
