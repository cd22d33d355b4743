/*
 * Lists the locally queued sales in a grid and lets the operator act on the selected one: reprint
 * its receipt, issue an NFC-e, send stored sales, retry or discard a rejected sale, or cancel a
 * synced sale centrally. Each action handler gets the row through Selected(), calls the ErpPdv
 * store or the printer service, reports the result with Say, and most then call Load so the grid
 * shows the new state. A Row keeps the sale as it was at the last Load, so handlers that run
 * before reloading read the state from before their own action.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BridaLin.Core.Erp;
using BridaLin.Core.Peripherals;

namespace BridaLin.Desktop;

/// <summary>
/// Sales: local queue, reprint, NFC-e issuing and sending of stored sales.
///  * REJECTED sale: may be retried (sent again) or discarded locally;
///  * SYNCED sale: cancelled centrally (refund confirmation + supervisor when
///    the operator lacks the permission, NFC-e cancellation if authorized/contingency).
/// </summary>
public partial class SalesWindow : Window
{
    /// <summary>
    /// Read from App.Pdv on every access rather than kept in a field.
    /// </summary>
    private ErpPdv Pdv => App.Pdv;

    public SalesWindow()
    {
        InitializeComponent();
        // The first listing waits for Loaded, and FilterChanged ignores selection events until
        // then, so the grid loads once when the window opens.
        Loaded += (_, _) => Load();
    }

    private void Say(string text, bool warn = false)
    {
        StatusText.Text = text;
        // Non-warning messages use a fixed light blue brush, built anew on each call.
        StatusText.Foreground = warn ? Ui.Red : new SolidColorBrush(Color.FromRgb(56, 189, 248));
    }

    private void Load()
    {
        // The selected item's Tag is the status filter; a missing or empty Tag becomes null, which
        // lists every status, capped at 300 sales.
        var filter = (FilterBox.SelectedItem as ComboBoxItem)?.Tag as string;
        var sales = Pdv.ListQueue(string.IsNullOrEmpty(filter) ? null : filter, 300);

        SalesGrid.ItemsSource = sales.Select(s =>
        {
            // A cancelled sale shows CANCELADA whatever its status; an unknown status is shown as
            // its raw text.
            var situation = Pdv.IsCancelled(s.LocalId)
                ? "CANCELADA"
                : s.Status switch { "SYNCED" => "Registrada no sistema",
                                    "PENDING" => "Guardada — aguardando envio",
                                    "REJECTED" => "RECUSADA pelo sistema",
                                    _ => s.Status };
            // "-" appears only when no NFC-e was wanted and none has a status; a wanted NFC-e with
            // no status yet shows "A emitir", and an unknown status shows as-is.
            var fiscal = !s.WantNfce && s.NfceStatus == null ? "-" : s.NfceStatus switch { "AUTHORIZED" => "Autorizada", "CONTINGENCY" => "Contingência", "CANCELLED" => "Cancelada", "ERROR" => "Não emitida", var x => x ?? "A emitir" };
            // CreatedAt is Unix seconds, shown in local time as day/month. The note prefers the
            // sync error over the NFC-e error.
            return new Row(s.LocalId, DateTimeOffset.FromUnixTimeSeconds(s.CreatedAt).ToLocalTime().ToString("dd/MM HH:mm:ss"),
                s.SaleNumber?.ToString() ?? "-", Ui.Money(s.TotalCents), situation, fiscal, s.LastError ?? s.NfceError ?? "", s);
        }).ToList();

        // The first count covers only the loaded rows (up to 300), while the stored count comes
        // from PendingCount over the whole queue.
        Say($"{sales.Count} venda(s). Guardadas: {Pdv.PendingCount()}.");
    }

    private Row? Selected()
    {
        // With nothing selected this warns and returns null; every caller simply returns on null.
        if (SalesGrid.SelectedItem is Row row) return row;
        Say("Selecione uma venda na lista.", warn: true);
        return null;
    }

    private (int Width, bool AutoCut) Layout()
    {
        var config = App.Peripherals.GetConfig(App.DeviceKey, PeripheralType.PRINTER);
        // Only a configured width from 1 to 47 columns is used; anything else, including a missing
        // config, gives 48. For example 32 stays 32 and 56 becomes 48. Auto-cut defaults to true
        // without a config.
        var width = config?.PaperWidthCols is > 0 and < 48 ? config.PaperWidthCols : 48;
        return (width, config?.AutoCutPaper ?? true);
    }

    private string? Print(byte[] data, string description)
    {
        var config = App.Peripherals.GetConfig(App.DeviceKey, PeripheralType.PRINTER);
        // Null means the print succeeded; otherwise the printer service's last error text is
        // returned for display.
        return App.Peripherals.PrintRawBytes(config, data, description)
            ? null
            : App.Peripherals.LastPrintError;
    }

    private void FilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded) Load();
    }

    private void ReprintClick(object sender, RoutedEventArgs e)
    {
        var row = Selected();
        if (row == null) return;
        var (width, cut) = Layout();
        // Only a SYNCED sale prints as a second copy; pending and rejected sales are marked as
        // stored and awaiting sending.
        var label = row.Sale.Status == "SYNCED" ? "2a via" : "VENDA GUARDADA - AGUARDANDO ENVIO";
        var data = ErpReceipts.SaleReceipt(row.Sale.ReceiptJson, row.Sale.SaleNumber?.ToString(), label, width, cut, false, true);
        var problem = Print(data, "2a via do cupom");
        Say(problem == null ? "Cupom reimpresso." : "Impressão: " + problem, warn: problem != null);
    }

    private async void NfceClick(object sender, RoutedEventArgs e)
    {
        var row = Selected();
        if (row == null) return;
        if (!Pdv.NfceAvailable)
        {
            Say("A NFC-e não está ligada para esta filial no Central Gestão.", warn: true);
            return;
        }

        try
        {
            Say("Consultando a NFC-e no Central Gestão...");
            // Mark the desire BEFORE the emission itself, so the sale stays
            // flagged even if the issue fails.
            if (row.Sale.NfceStatus == null) Pdv.MarkNfceWanted(row.LocalId, true);
            var document = await Pdv.IssueNfceAsync(row.LocalId);
            // Only an authorized or contingency document is printed; any other result just shows
            // its status and message as a warning.
            if (document.IsAuthorized || document.IsContingency)
            {
                var (width, cut) = Layout();
                // The row still holds the state from before this issue. An earlier authorized or
                // contingency NFC-e means the document was already issued, so it prints as a reprint.
                var problem = Print(ErpReceipts.Nfce(document, width, cut, false, via2: row.Sale.NfceStatus is "AUTHORIZED" or "CONTINGENCY"),
                    $"NFC-e {document.Number}");
                Say($"NFC-e nº {document.Number}: {document.StatusLabel}." +
                    (problem != null ? " Impressão: " + problem : ""), warn: problem != null);
            }
            else
            {
                Say($"NFC-e nº {document.Number}: {document.StatusLabel}. {document.Message}", warn: true);
            }
        }
        catch (Exception ex)
        {
            Say(App.Friendly(ex), warn: true);
        }

        // Reloads after success or failure so the grid shows the NFC-e status the store now holds.
        Load();
    }

    private async void SendClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Say("Enviando vendas guardadas...");
            var outcomes = await Pdv.SendPendingAsync();
            Say(outcomes.Count == 0
                ? "Não há vendas guardadas."
                : $"Enviadas: {outcomes.Count(x => x.Sent)}. Recusadas: {outcomes.Count(x => x.Rejected)}. Ainda guardadas: {Pdv.PendingCount()}.",
                warn: outcomes.Any(x => !x.Sent));
        }
        catch (Exception ex)
        {
            Say(App.Friendly(ex), warn: true);
        }

        Load();
    }

    private void RetryClick(object sender, RoutedEventArgs e)
    {
        var row = Selected();
        if (row == null) return;
        if (row.Sale.Status != "REJECTED")
        {
            Say("Escolha uma venda recusada.", warn: true);
            return;
        }

        // After the reset the whole pending queue is sent, not only this sale. SendClick is async
        // void, so this method returns before the sending finishes.
        Pdv.RetryRejected(row.LocalId);
        SendClick(sender, e);
    }

    private void DiscardClick(object sender, RoutedEventArgs e)
    {
        var row = Selected();
        if (row == null) return;
        if (row.Sale.Status != "REJECTED")
        {
            Say("Só venda recusada pode ser descartada (ela não está no Central Gestão).", warn: true);
            return;
        }
        // Anything other than Yes leaves the sale untouched.
        if (MessageBox.Show($"Descartar a venda de {row.Total}? Ela NÃO está registrada no Central Gestão.\n\nMotivo da recusa: {row.Note}",
                "Descartar venda recusada", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        Pdv.DiscardRejected(row.LocalId);
        Load();
        Say("Venda recusada descartada.");
    }

    private async void CancelSaleClick(object sender, RoutedEventArgs e)
    {
        var row = Selected();
        if (row == null) return;
        if (row.Sale.Status != "SYNCED")
        {
            Say("Só dá para cancelar venda registrada no sistema.", warn: true);
            return;
        }

        // The prompt states the 15-letter minimum, but this method does not check the text's
        // length.
        var input = new InputDialog("Cancelar venda", $"Venda nº {row.Number} de {row.Total}.\nMotivo do cancelamento (mínimo 15 letras):");
        if (input.ShowDialog() != true) return;

        var refund = MessageBox.Show(
            "O valor pago já foi devolvido ao cliente (dinheiro, estorno do cartão ou PIX)?" +
            "\n\nO Central Gestão não faz estorno bancário: confirme só depois de devolver." +
            "\n(Venda só no crediário: responda Sim.)",
            "Reembolso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        // Answering No stops here, so the refundConfirmed passed below is always true.
        if (!refund)
        {
            Say("Devolva o valor ao cliente antes de cancelar a venda.", warn: true);
            return;
        }

        // Read from the row snapshot, so it reflects the NFC-e status at the last Load.
        var needsFiscal = row.Sale.NfceStatus is "AUTHORIZED" or "CONTINGENCY";
        string? supervisorToken = null;
        // A supervisor is needed when the operator lacks pos.cancel, or when an NFC-e must be
        // cancelled without fiscal.cancel. The dialog asks for fiscal.cancel only when the
        // operator already has pos.cancel; an operator lacking both, with an NFC-e, is asked for
        // pos.cancel.
        if (!Pdv.Can("pos.cancel") || (needsFiscal && !Pdv.Can("fiscal.cancel")))
        {
            var dialog = new SupervisorDialog($"cancelar venda{(needsFiscal ? " com NFC-e" : "")}",
                needsFiscal && Pdv.Can("pos.cancel") ? "fiscal.cancel" : "pos.cancel");
            if (dialog.ShowDialog() != true)
            {
                Say("Cancelamento não autorizado.", warn: true);
                return;
            }
            supervisorToken = dialog.Token;
        }

        try
        {
            Say("Cancelando no Central Gestão...");
            // The token stays null when the operator's own permissions suffice.
            await Pdv.CancelSaleAsync(row.LocalId, input.InputText, refundConfirmed: refund, token: supervisorToken);
            Say($"Venda nº {row.Number} cancelada no Central Gestão" + (needsFiscal ? " (NFC-e cancelada)." : "."));
        }
        catch (Exception ex)
        {
            Say(App.Friendly(ex), warn: true);
        }

        Load();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marks the key handled so the Escape press does not travel further once the window
            // closes.
            e.Handled = true;
        }
    }

    private void BackClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Display strings for the grid, plus the full queued sale that the handlers read status,
    /// receipt and NFC-e data from.
    /// </summary>
    private sealed record Row(string LocalId, string At, string Number, string Total, string Situation,
        string Nfce, string Note, ErpQueuedSale Sale);
}
