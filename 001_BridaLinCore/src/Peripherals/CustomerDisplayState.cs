/*
 * Immutable snapshot of the customer display's two text lines plus optional total and change.
 */
namespace BridaLin.Core.Peripherals;

public sealed record CustomerDisplayState(
    string Line1,
    string Line2,
    string? TotalDisplay,
    string? ChangeDisplay);
