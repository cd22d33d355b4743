/*
 * Immutable peripheral records: one scale reading with status flags and raw data, and a
 * per-terminal device configuration whose omitted settings default to 9600 baud and 48 columns.
 */
namespace BridaLin.Core.Peripherals;

public sealed record ScaleReading(
    bool Success,
    decimal WeightKg,
    bool IsStable,
    bool IsOverload,
    bool IsZero,
    string RawData,
    string? ErrorMessage = null);

public sealed record PeripheralConfigRecord(
    string Id,
    string TerminalId,
    PeripheralType Type,
    string DeviceName,
    string Brand,
    string Model,
    CommunicationPortType PortType,
    string PortName,
    int BaudRate = 9600,
    int DataBits = 8,
    string Parity = "None",
    int StopBits = 1,
    int PaperWidthCols = 48,
    bool AutoCutPaper = true,
    bool AutoOpenDrawerOnCash = true,
    bool IsEnabled = true);
