/*
 * Holds money as whole cents, and FromDecimal rounds halves away from zero, so 1.005 becomes 101.
 */
namespace BridaLin.Core.Commercial;

public readonly record struct Money(long Cents)
{
    public static Money FromDecimal(decimal amount) =>
        new((long)decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero));

    public decimal Amount => Cents / 100m;
}
