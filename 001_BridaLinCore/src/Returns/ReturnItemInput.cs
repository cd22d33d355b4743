using BridaLin.Core.Sales;
using BridaLin.Core.Offline;

namespace BridaLin.Core.Returns;

/// <summary>
/// Payload de item para devolução parcial ou total de uma venda concluída.
/// </summary>
public sealed record ReturnItemInput(
    string SaleItemId,
    string ProductId,
    decimal QuantityToReturn
);
