/*
 * Declares the four lifecycle states a sale can hold.
 */
using BridaLin.Core.Payments;
using BridaLin.Core.Promotions;
using BridaLin.Core.Fiscal;

namespace BridaLin.Core.Sales
{
    public enum SaleStatus { OPEN, SUSPENDED, CANCELLED, COMPLETED }
}
