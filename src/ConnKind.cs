/*
 * Lists the three ways a printer can be reached: USB, network or serial.
 */
namespace TsplTestTool;

internal enum ConnKind { Usb, Network, Serial }
