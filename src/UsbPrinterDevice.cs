/*
 * Holds one USB printer's identifiers and names as strings set once through init, each defaulting
 * to empty rather than null.
 */
namespace TsplTestTool;

internal sealed class UsbPrinterDevice
{
    public string Vid { get; init; } = "";
    public string Pid { get; init; } = "";
    public string Name { get; init; } = "";
    public string PrinterName { get; init; } = "";
    public string PortName { get; init; } = "";
    public string DevicePath { get; init; } = "";
    public string InstanceId { get; init; } = "";
}
