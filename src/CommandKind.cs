/*
 * Lists the three printer command languages the tool can produce.
 */
namespace TsplTestTool;

internal enum CommandKind { Tspl, EscPos, Jpl }
