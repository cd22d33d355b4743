namespace BridaLin.Core.Erp;

/// <summary>Um meio de pagamento do caixa no fechamento: <c>method</c> é o token que o hub conhece
/// (<see cref="ErpPaymentMethods.Accepted"/>); <c>DeclaredCents</c> o que o operador contou/informou.
/// <c>ReceiptCount</c> é a quantidade de comprovantes/cupons do meio de pagamento declarados;
/// default 0 para os meios de papel único (DINHEIRO, PIX).</summary>
public sealed record ErpClosingTender(string Method, long DeclaredCents, int ReceiptCount = 0);

/// <summary>
/// Difference is stored as given, not computed from CountedCash and SystemCash; either nullable
/// value may be absent.
/// </summary>
public sealed record ErpCloseResult(
    string Message,            // "Caixa fechado com sucesso."
    decimal? SystemCash,       // turn.totalCash segundo o hub
    decimal CountedCash,
    decimal? Difference);
