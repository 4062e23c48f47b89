/*
 * Finds USB printers on Windows and sends raw bytes straight to their device paths. List
 * enumerates present interfaces of the class in UsbPrintInterface through SetupAPI and keeps those
 * whose instance ID or path carries a VID/PID pair. It links each one to a USBPRINT registry node
 * by that node's USB ancestor ID, then through the node's port to a spooler queue in the Printers
 * registry key. A record can therefore carry a hardware name and a queue name together. Probe,
 * Send, OpenHandle and Write all open the path with CreateFile and turn Win32 error codes into
 * localized IOException messages.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TsplTestTool;

// Native device enumeration uses SetupAPI because the native-USB backend must
// not depend on a physical printer interface such as IPP.
internal static class UsbDevices
{
    /// <summary>
    /// The same class GUID builds the device set and filters its enumeration, so only interfaces of
    /// this one class are listed.
    /// </summary>
    private static readonly Guid UsbPrintInterface = new("28d78fad-5a12-11d1-ae5b-0000f803a8c2");
    /// <summary>
    /// Matches exactly four hex digits for each part, ignoring case; only the first match in a
    /// string is used.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VidPidRegex = new(@"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Value SetupDiGetClassDevs returns on failure (INVALID_HANDLE_VALUE).
    /// </summary>
    private static readonly IntPtr InvalidHandle = new(-1);

    /// <summary>
    /// Returns one record per distinct instance ID, sorted by VID, then PID, then name, all
    /// ignoring case; an empty list when no interface has a VID/PID.
    /// </summary>
    public static IReadOnlyList<UsbPrinterDevice> List()
    {
        var interfaces = EnumerateInterfaces();
        var usbPrintNodes = LoadUsbPrintNodes();
        var queues = LoadUsbQueues();

        // Keep every native USB interface, even if Windows has no printer queue
        // for it. IPP-only/non-spooler devices need to remain selectable.
        var records = new List<UsbPrinterDevice>();
        foreach (var iface in interfaces)
        {
            // Instance ID and path are joined so a VID/PID in either is found, with the instance
            // ID checked first. Interfaces with neither are dropped.
            if (!TryParseVidPid(iface.InstanceId + iface.DevicePath, out var vid, out var pid))
            {
                continue;
            }

            // Picks the USBPRINT node whose climb reached this interface's USB instance ID; if
            // several nodes share it, the first one wins.
            var usbPrint = usbPrintNodes.FirstOrDefault(item => string.Equals(item.ParentId, iface.InstanceId, StringComparison.OrdinalIgnoreCase));
            var driverPrinter = "";
            var port = usbPrint?.Port ?? "";
            if (!string.IsNullOrWhiteSpace(port))
            {
                // With no matching port, FirstOrDefault gives the default tuple (null, null), so
                // Printer is null and falls back to "".
                driverPrinter = queues.FirstOrDefault(item => string.Equals(item.Port, port, StringComparison.OrdinalIgnoreCase)).Printer ?? "";
            }
            var name = PreferName(usbPrint?.Name, iface.Name, driverPrinter);
            records.Add(new UsbPrinterDevice
            {
                Vid = vid,
                Pid = pid,
                Name = name,
                PrinterName = driverPrinter,
                PortName = port,
                DevicePath = iface.DevicePath,
                InstanceId = iface.InstanceId,
            });
        }
        // Collapse duplicates of the same instance id without joining
        // distinct matching devices that only share VID/PID.
        return records
            .GroupBy(item => item.InstanceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(item => item.Vid, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Pid, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// One enumerated interface: its SetupAPI instance ID, the path later handed to CreateFile, and
    /// its friendly name or, failing that, its device description.
    /// </summary>
    private readonly struct InterfaceDevice(string instanceId, string devicePath, string name)
    {
        public string InstanceId { get; } = instanceId;
        public string DevicePath { get; } = devicePath;
        public string Name { get; } = name;
    }

    // Windows can expose several rich names for one USB printer. Show the
    // hardware model first, then retain the driver/queue relationship.
    private static string PreferName(string? product, string? driver, string printer)
    {
        // Example: product "Label X" and driver "Label Driver" give "Label X / Label Driver". An
        // empty product gives just the driver name, and both empty give the queue name. The driver
        // is not appended when it is "USB Printing Support" or is already contained in the
        // product.
        var cleanProduct = Clean(product);
        var cleanDriver = Clean(driver);
        if (string.IsNullOrEmpty(cleanProduct))
        {
            cleanProduct = cleanDriver;
        }
        else if (!string.IsNullOrEmpty(cleanDriver) && !cleanDriver.Equals("USB Printing Support", StringComparison.OrdinalIgnoreCase) && !cleanProduct.Contains(cleanDriver, StringComparison.OrdinalIgnoreCase))
        {
            cleanProduct += " / " + cleanDriver;
        }
        return string.IsNullOrEmpty(cleanProduct) ? printer : cleanProduct;
    }

    /// <summary>
    /// Null, blank, or '@'-prefixed (after leading spaces) values count as missing and become "";
    /// anything else is trimmed.
    /// </summary>
    private static string Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.TrimStart().StartsWith('@') ? "" : value.Trim();

    private static bool TryParseVidPid(string text, out string vid, out string pid)
    {
        // Both parts are upper-cased, so "vid_1a2b&pid_00ff" yields "1A2B" and "00FF", and equal
        // devices sort and compare the same.
        var match = VidPidRegex.Match(text ?? "");
        if (!match.Success)
        {
            vid = ""; pid = ""; return false;
        }
        vid = match.Groups[1].Value.ToUpperInvariant();
        pid = match.Groups[2].Value.ToUpperInvariant();
        return true;
    }

    // USB printer queues retain their port mapping after the spooler is
    // stopped.
    private static List<(string? Printer, string? Port)> LoadUsbQueues()
    {
        // Include disconnected USB queues too; filtering by current PnP
        // connectivity makes configured native-USB spooler printers disappear.
        var queues = new List<(string? Printer, string? Port)>();
        // Only access-denied errors are swallowed, and queues read before the denial are still
        // returned; any other exception propagates to List.
        try
        {
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
            if (root == null)
            {
                return queues;
            }

            // Each subkey name is a queue name, and its Port value links it to a USBPRINT node.
            foreach (var name in root.GetSubKeyNames())
            {
                using var printer = root.OpenSubKey(name);
                var port = printer?.GetValue("Port") as string ?? "";
                // Keeps ports such as "USB001" in any case; queues with no Port or with a non-USB
                // port are ignored.
                if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
                {
                    queues.Add((name, port));
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Some enterprise policies deny printer registry access.
        }
        return queues;
    }

    /// <summary>
    /// One USBPRINT instance: FriendlyName after Clean, the trimmed PortName from Device
    /// Parameters, and the USB ancestor ID ("" when none is found).
    /// </summary>
    private sealed class PrintNode
    {
        public string Name { get; init; } = "";
        public string Port { get; init; } = "";
        public string ParentId { get; init; } = "";
    }

    // USBPRINT is the spooler's native USB node. Its Port and FriendlyName
    // supplement the driver queue.
    private static List<PrintNode> LoadUsbPrintNodes()
    {
        var nodes = new List<PrintNode>();
        try
        {
            // Walks two levels, device type and then instance, and rebuilds each device ID as
            // USBPRINT\type\instance for cfgmgr32.
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USBPRINT");
            if (root == null)
            {
                return nodes;
            }
            foreach (var deviceType in root.GetSubKeyNames())
            {
                using var typeKey = root.OpenSubKey(deviceType);
                if (typeKey == null)
                {
                    continue;
                }
                foreach (var instance in typeKey.GetSubKeyNames())
                {
                    var deviceId = @"USBPRINT\" + deviceType + @"\" + instance;
                    // Registry entries that cfgmgr32 cannot resolve to a device node are skipped,
                    // so no parent climb is attempted for them.
                    if (CM_Locate_DevNode(out var devInst, deviceId, 0) != 0)
                    {
                        continue;
                    }
                    using var instanceKey = typeKey.OpenSubKey(instance);
                    // A missing instance key makes parameters null as well, giving a node with
                    // empty Name and Port that can never match a queue.
                    using var parameters = instanceKey?.OpenSubKey("Device Parameters");
                    nodes.Add(new PrintNode
                    {
                        Name = Clean(instanceKey?.GetValue("FriendlyName") as string),
                        Port = (parameters?.GetValue("PortName") as string ?? "").Trim(),
                        ParentId = FindUsbInstanceId(devInst)
                    });
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Enterprise policies may deny access to SYSTEM enumeration keys.
        }
        return nodes;
    }

    // The USBPRINT child normally has no VID/PID in its ID. Climb its
    // parents to the USB device node connected by the interface enumeration.
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNode(out uint devInst, string deviceId, int flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parentDevInst, uint devInst, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID(uint devInst, StringBuilder buffer, int bufferLen, int flags);

    /// <summary>
    /// Checks the starting node first, then up to seven ancestors (eight IDs in all). Returns the
    /// first ID that matches VidPidRegex, or "" when CM_Get_Parent fails or the depth runs out.
    /// </summary>
    private static string FindUsbInstanceId(uint devInst)
    {
        var current = devInst;
        for (var depth = 0; depth < 8; depth++)
        {
            var id = ReadDeviceId(current);
            if (VidPidRegex.IsMatch(id))
            {
                return id;
            }
            if (CM_Get_Parent(out var parent, current, 0) != 0)
            {
                break;
            }
            current = parent;
        }
        return "";
    }

    private static string ReadDeviceId(uint devInst)
    {
        var buffer = new StringBuilder(512);
        // Failure yields "", which never matches the regex, so FindUsbInstanceId simply moves on
        // to the parent.
        return CM_Get_Device_ID(devInst, buffer, buffer.Capacity, 0) == 0 ? buffer.ToString() : "";
    }

    private static List<InterfaceDevice> EnumerateInterfaces()
    {
        var devices = new List<InterfaceDevice>();
        var guid = UsbPrintInterface;
        // The flags ask for present devices only, listed as device interfaces of the given class
        // GUID.
        var set = SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);
        // Both -1 and 0 are treated as failure, which yields an empty list rather than an
        // exception.
        if (set == InvalidHandle || set == IntPtr.Zero)
        {
            return devices;
        }

        try
        {
            // cbSize is set once and the struct is reused for every index; SetupAPI needs this
            // field set before each enumeration call.
            var data = new SpDeviceInterfaceData
            {
                cbSize = Marshal.SizeOf<SpDeviceInterfaceData>()
            };
            // The index climbs from 0 until the enumeration call returns false, which ends the
            // loop whether the items ran out or the call failed.
            for (uint index = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref guid, index, ref data); index++)
            {
                if (TryReadInterface(set, ref data, out var path, out var info))
                {
                    var id = ReadInstanceId(set, ref info);
                    // Friendly name first, with the device description as the fallback when no
                    // friendly name is set.
                    var name = ReadProperty(set, ref info, SpdrpFriendlyName);
                    if (string.IsNullOrEmpty(name))
                    {
                        name = ReadProperty(set, ref info, SpdrpDeviceDesc);
                    }
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        devices.Add(new InterfaceDevice(id, path, name));
                    }
                }
            }
        }
        finally
        {
            // The device set is destroyed even if a read throws, and the BOOL result is discarded.
            _ = SetupDiDestroyDeviceInfoList(set);
        }
        return devices;
    }

    private static bool TryReadInterface(
        IntPtr set,
        ref SpDeviceInterfaceData interfaceData,
        out string path,
        out SpDevInfoData info)
    {
        path = "";
        info = new SpDevInfoData { cbSize = Marshal.SizeOf<SpDevInfoData>() };
        // First call of a two-call pattern: with no buffer it should fail and report the needed
        // size. Success here, or a size of zero, means the detail cannot be read.
        if (SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, IntPtr.Zero, 0, out var size, IntPtr.Zero) ||
            size <= 0)
        {
            return false;
        }

        // SP_DEVICE_INTERFACE_DETAIL_DATA requires the native structure size
        // in cbSize: 8 on x64, 6 on x86.
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.WriteInt32(buffer, IntPtr.Size == 8 ? 8 : 6);
            // The second overload fills info, whose DevInst and class data ReadInstanceId and
            // ReadProperty need afterwards.
            if (!SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, buffer, size, out _, ref info))
            {
                return false;
            }
            // DevicePath starts right after the 4-byte cbSize field and is read as a
            // NUL-terminated UTF-16 string.
            path = Marshal.PtrToStringUni(IntPtr.Add(buffer, 4)) ?? "";
            return path.Length > 0;
        }
        finally
        {
            // The unmanaged buffer is freed on every path, including the early false return.
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static string ReadInstanceId(IntPtr set, ref SpDevInfoData info)
    {
        var buffer = new StringBuilder(512);
        // Allows up to 512 characters; a longer ID or any failure returns "", which later fails
        // the VID/PID check.
        return SetupDiGetDeviceInstanceId(
            set,
            ref info,
            buffer,
            buffer.Capacity,
            out _)
            ? buffer.ToString()
            : "";
    }

    /// <summary>
    /// Tries a 512-byte buffer first. If that fails and the reported size is between 513 and 4096
    /// bytes, it retries with exactly that size (for example 1200 bytes). Otherwise it returns "",
    /// which covers a missing property reporting size 0 and sizes such as 6000.
    /// </summary>
    private static string ReadProperty(IntPtr set, ref SpDevInfoData info, int property)
    {
        var bytes = new byte[512];
        if (!SetupDiGetDeviceRegistryProperty(set, ref info, property, out _, bytes, bytes.Length, out var required))
        {
            if (required <= bytes.Length || required > 4096)
            {
                return "";
            }
            bytes = new byte[required];
            if (!SetupDiGetDeviceRegistryProperty(set, ref info, property, out _, bytes, bytes.Length, out _))
            {
                return "";
            }
        }
        // Unused bytes of the zeroed buffer decode as NULs, and TrimEnd removes them before Clean.
        return Clean(Encoding.Unicode.GetString(bytes).TrimEnd('\0').Trim());
    }

    /// <summary>
    /// Layout must match the native struct, because cbSize comes from Marshal.SizeOf and a wrong
    /// size makes the SetupAPI calls reject the struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpDeviceInterfaceData
    {
        public int cbSize;
        public Guid InterfaceClassGuid;
        public int Flags;
        public IntPtr Reserved;
    }

    /// <summary>
    /// DevInst and Reserved make up the pointer-sized tail, so the struct size differs between x86
    /// and x64, as the native one does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevInfoData
    {
        public int cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    /// <summary>
    /// DIGCF_PRESENT, DIGCF_DEVICEINTERFACE, SPDRP_DEVICEDESC and SPDRP_FRIENDLYNAME.
    /// </summary>
    private const uint DigcfPresent = 0x00000002;
    private const uint DigcfDeviceInterface = 0x00000010;
    private const int SpdrpDeviceDesc = 0;
    private const int SpdrpFriendlyName = 12;

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(
        ref Guid classGuid,
        string enumerator,
        IntPtr hwndParent,
        uint flags);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(
        IntPtr deviceInfoSet,
        IntPtr deviceInfoData,
        ref Guid interfaceClassGuid,
        uint memberIndex,
        ref SpDeviceInterfaceData deviceInterfaceData);

    /// <summary>
    /// This overload passes IntPtr.Zero for the device info and is used only for the size query.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(
        IntPtr deviceInfoSet,
        ref SpDeviceInterfaceData deviceInterfaceData,
        IntPtr deviceInterfaceDetailData,
        int deviceInterfaceDetailDataSize,
        out int requiredSize,
        IntPtr deviceInfoData);

    /// <summary>
    /// This overload fills SpDevInfoData alongside the detail data.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(
        IntPtr deviceInfoSet,
        ref SpDeviceInterfaceData deviceInterfaceData,
        IntPtr deviceInterfaceDetailData,
        int deviceInterfaceDetailDataSize,
        out int requiredSize,
        ref SpDevInfoData deviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceId(
        IntPtr deviceInfoSet,
        ref SpDevInfoData deviceInfoData,
        StringBuilder deviceInstanceId,
        int deviceInstanceIdSize,
        out int requiredSize);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryProperty(
        IntPtr deviceInfoSet,
        ref SpDevInfoData deviceInfoData,
        int property,
        out int propertyRegDataType,
        byte[] propertyBuffer,
        int propertyBufferSize,
        out int requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    /// <summary>
    /// Opens the path and closes it again at once, so an unreachable device surfaces as the same
    /// IOException Send would throw.
    /// </summary>
    public static void Probe(string devicePath)
    {
        using var handle = Open(devicePath);
    }

    /// <summary>
    /// Each call opens its own handle, writes the whole array once, and closes the handle.
    /// </summary>
    public static void Send(string devicePath, byte[] data)
    {
        using var handle = OpenHandle(devicePath);
        Write(handle, data);
    }

    /// <summary>
    /// The caller owns the returned handle and must dispose it; it lets several Write calls share
    /// one open device.
    /// </summary>
    internal static SafeFileHandle OpenHandle(string devicePath)
    {
        return Open(devicePath);
    }

    internal static void Write(SafeFileHandle handle, byte[] data)
    {
        // A short write counts as failure just like a failed call, and the error goes through
        // UsbError.
        if (!WriteFile(handle, data, data.Length, out var written, IntPtr.Zero) || written != data.Length)
        {
            throw new System.IO.IOException(UsbError(Marshal.GetLastWin32Error()));
        }
    }

    private static SafeFileHandle Open(string devicePath)
    {
        // An empty path is rejected before CreateFile runs.
        if (string.IsNullOrWhiteSpace(devicePath))
        {
            throw new System.IO.IOException(UiText.Localize("没有可用的 USB 设备路径。", "No USB device path is available."));
        }
        // OPEN_EXISTING never creates anything, and read/write sharing lets other handles to the
        // device stay open.
        var handle = CreateFile(
            devicePath,
            GenericRead | GenericWrite,
            FileShareRead | FileShareWrite,
            IntPtr.Zero,
            OpenExisting,
            0,
            IntPtr.Zero);
        if (handle.IsInvalid)
        {
            // The error code is captured before Dispose, so a later Win32 call cannot replace it.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new System.IO.IOException(UsbError(error));
        }
        return handle;
    }

    /// <summary>
    /// Win32 codes: 2 and 1167 (file missing, device not connected), 5 (access denied), 31 (device
    /// not functioning), 32 (sharing violation); any other code is shown as a number. Write uses
    /// the same mapping.
    /// </summary>
    private static string UsbError(int error) => error switch
    {
        2 or 1167 => UiText.Localize("USB 设备未连接，请重新插拔后点击刷新。", "The USB device is not connected. Unplug it, plug it back in, and click Refresh."),
        5 => UiText.Localize("没有权限打开该 USB 设备。", "Permission denied while opening the USB device."),
        31 => UiText.Localize("USB 设备没有响应。", "The USB device did not respond."),
        32 => UiText.Localize("USB 设备正被其他程序占用。", "The USB device is in use by another program."),
        _ => UiText.Localize($"无法打开 USB 设备，系统错误 {error}。", $"Could not open the USB device. System error {error}.")
    };

    /// <summary>
    /// Standard CreateFile access, share and disposition values.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint OpenExisting = 3;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(
        SafeFileHandle handle,
        byte[] buffer,
        int numberOfBytesToWrite,
        out int numberOfBytesWritten,
        IntPtr overlapped);
}
