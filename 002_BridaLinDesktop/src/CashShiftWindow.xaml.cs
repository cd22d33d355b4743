/*
 * Runs the operator's cash shift screen. On load it refreshes the session state from the ERP
 * client, falling back to the cached front state when offline. ShowSession then picks panels and
 * messages by whether this user holds the session, another operator does, or nobody does. The
 * open, movement and close handlers turn the typed amounts into cents, call the ERP client, then
 * print a slip or report and open the drawer using this device's printer config. The report
 * returned by closing can be reprinted later.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using BridaLin.Core.Erp;
using BridaLin.Core.Peripherals;

namespace BridaLin.Desktop;

// Caixa físico do usuário logado: abrir, sangria, suprimento e fechamento, todos no Central Gestão.
// Cada caixa imprime a própria folha de fechamento na impressora do seu PDV.
public partial class CashShiftWindow : Window
{
    /// <summary>
    /// The null-forgiving operator relies on OnStartup having built the client; a failed startup
    /// shuts the app down first.
    /// </summary>
    private ErpPdv Pdv => App.Pdv!;

    public CashShiftWindow()
    {
        InitializeComponent();
        // Loading waits for Loaded so the controls exist; LoadAsync catches its own exceptions.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void Say(string text, bool warn = false)
    {
        StatusText.Text = text;
        StatusText.Foreground = warn ? Ui.Red :new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x38, 0xBD, 0xF8));
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        ReprintButton.IsEnabled = Pdv.LastCloseReport is not null;
        // When refresh fails for another reason, the cached state is drawn first and the error
        // message is set afterwards, so it replaces the status line ShowSession wrote.
        try { ShowSession(await Pdv.RefreshCashSessionAsync()); }
        catch (ErpOfflineException) { ShowSession(Pdv.Front, offline: true); }
        catch (Exception ex) { ShowSession(Pdv.Front); Say(App.Friendly(ex), true); }
    }

    private void ShowSession(ErpFrontState? f, bool offline = false)
    {
        // "mine" comes from the client's own session id, not from f, so it holds even when f is
        // null or cached; "other" needs a session in f that is not this user's.
        bool mine = Pdv.CashSessionId is not null;
        bool other = f?.SessionId is not null && !f.SessionIsMine;
        OpenPanel.Visibility = !mine && !other ? Visibility.Visible : Visibility.Collapsed;
        MovementPanel.Visibility = mine ? Visibility.Visible : Visibility.Collapsed;
        ClosePanel.Visibility = mine ? Visibility.Visible : Visibility.Collapsed;
        SessionTitleText.Text = mine ? "SEU CAIXA ESTÁ ABERTO" : other ? "CAIXA ABERTO POR OUTRO OPERADOR" : "SEU CAIXA ESTÁ FECHADO";
        // Uses the front state's terminal name when there is one, otherwise the client's terminal
        // name.
        string? terminal = f?.Terminal.Name ?? Pdv.TerminalName;
        SessionDetailText.Text = mine
            ? $"{terminal}  |  Operador: {Pdv.UserName}  |  Aberto em {MainWindow.Local(f?.OpenedAt)}  |  Fundo de troco: {Ui.Money(f?.OpeningBalance ?? 0m)}"
            : other
                ? $"{terminal}  |  Caixa aberto por {f!.SessionOwnerName} desde {MainWindow.Local(f.OpenedAt)}."
                : terminal + "  |  Operador: " + Pdv.UserName;
        // The default opening balance is prefilled only when an opening is possible.
        if (!mine && !other && f is not null)
            OpeningBox.Text = f.DefaultOpeningBalance.ToString("N2", Ui.Br);

        // The first matching case sets the status line: offline, then another operator's session,
        // then the user's own session, then the missing permission, then ready to open.
        if (offline)
            Say("Sem internet: abrir, sangria, suprimento e fechar o caixa precisam de conexão com o Central Gestão.", true);
        else if (other)
            Say(f!.SessionOwnerName + " precisa entrar neste computador e fechar o caixa dele. Se ele já foi embora, o responsável fecha pelo Central Gestão.", true);
        else if (mine)
            Say("Sangria e suprimento vão direto para o Central Gestão. No fim do turno, conte a gaveta e os comprovantes e feche o seu caixa.");
        else if (f is not null && !f.CanOpen)
            Say("Seu usuário não tem a permissão \"PDV Caixa — Supermercado: abrir caixa\". Peça ao administrador.", true);
        else Say("Confira o fundo de troco e abra o seu caixa.");
        // Focus is queued on the dispatcher so it runs after the panel visibility changes have
        // applied.
        Dispatcher.BeginInvoke(() => (mine ? MovementAmountBox : OpeningBox).Focus());
    }

    private (int, bool) Layout()
    {
        var p = App.Peripherals!.GetConfig(App.DeviceKey, PeripheralType.PRINTER);
        // Width from the config is kept only between 1 and 47 columns. For example, 32 stays 32,
        // while 0, 56 or no config at all give 48.
        int cols = p?.PaperWidthCols is > 0 and < 48 ? p.PaperWidthCols : 48;
        return (cols, p?.AutoCutPaper ?? true);
    }

    // Envia a folha deste caixa para a impressora do PDV e devolve o aviso de falha, se houver.
    private string? Print(byte[] data, string description)
    {
        var config = App.Peripherals!.GetConfig(App.DeviceKey, PeripheralType.PRINTER);
        return App.Peripherals!.PrintRawBytes(config, data, description) ? null : App.Peripherals!.LastPrintError;
    }

    private async void OpenClick(object? sender, RoutedEventArgs e)
    {
        if (!Ui.TryCents(OpeningBox.Text, out var cents))
        { Say("Valor do fundo de troco inválido.", true); return; }
        try
        {
            Say("Abrindo o seu caixa no Central Gestão...");
            // Cents become reais here, for example 15000 becomes 150.00.
            await Pdv.OpenCashAsync(cents / 100m);
            // A drawer failure is ignored so an opening the server accepted is not reported as an
            // error.
            try { App.Peripherals!.OpenCashDrawer(App.Peripherals!.GetConfig(App.DeviceKey, PeripheralType.CASH_DRAWER), App.Peripherals!.GetConfig(App.DeviceKey, PeripheralType.PRINTER)); } catch { }
            ShowSession(Pdv.Front);
            // Replaces the status line that ShowSession just wrote.
            Say("Seu caixa está aberto com fundo de troco de " + Ui.Money(cents) + ". Bom trabalho!");
        }
        catch (Exception ex) { Say(App.Friendly(ex), true); }
    }

    private async void MovementClick(object? sender, RoutedEventArgs e)
    {
        bool withdrawal = WithdrawRadio.IsChecked == true;
        // Unparsable, zero or negative amounts are rejected before anything is sent.
        if (!Ui.TryCents(MovementAmountBox.Text, out var cents) || cents <= 0) { Say("Digite o valor.", true); return; }
        var reason = MovementReasonBox.Text.Trim();
        if (reason.Length == 0) { Say("Digite o motivo.", true); return; }
        string permission = withdrawal ? "pos.cash_withdraw" : "pos.cash_supply";
        string? token = null; string? authorizedBy = null;
        // Without the permission, a supervisor must authorize. The supervisor's token goes with
        // the movement, and their email is printed on the slip; cancelling aborts before any call.
        if (!Pdv.Can(permission))
        {
            var auth = new SupervisorDialog(withdrawal ? "fazer sangria" : "fazer suprimento", permission);
            if (auth.ShowDialog() != true) { Say("Operação não autorizada.", true); return; }
            token = auth.Token; authorizedBy = auth.SupervisorEmail;
        }
        try
        {
            await Pdv.CashMovementAsync(withdrawal, cents / 100m, reason, token);
            // Printing happens only after the server accepts the movement. A print failure does
            // not undo it and is appended to the message as a warning.
            var (cols, cut) = Layout();
            string? warning = Print(ErpReceipts.CashMovement(Pdv.CompanyName ?? "", Pdv.BranchName ?? "", Pdv.TerminalName ?? "", Pdv.UserName ?? "", withdrawal, cents / 100m, reason, authorizedBy, cols, cut), withdrawal ? "Sangria" : "Suprimento");
            try { App.Peripherals!.OpenCashDrawer(App.Peripherals!.GetConfig(App.DeviceKey, PeripheralType.CASH_DRAWER), App.Peripherals!.GetConfig(App.DeviceKey, PeripheralType.PRINTER)); } catch { }
            MovementAmountBox.Clear(); MovementReasonBox.Clear();
            Say((withdrawal ? "Sangria" : "Suprimento") + " de " + Ui.Money(cents) + " registrado no Central Gestão." + (warning is null ? "" : " Impressão: " + warning), warning is not null);
        }
        catch (Exception ex) { Say(App.Friendly(ex), true); }
    }

    private async void CloseClick(object? sender, RoutedEventArgs e)
    {
        var counted = new List<ErpClosingTender>();
        var boxes = new[]
        {
            (CashCountBox, "DINHEIRO"), (PixCountBox, "PIX"), (DebitCountBox, "CARTAO_DEBITO"),
            (CreditCountBox, "CARTAO_CREDITO"), (VoucherCountBox, "VALE"), (OnAccountCountBox, "A_PRAZO")
        };
        // Each of the six boxes must parse; the first invalid one stops the close and takes focus.
        foreach (var (box, method) in boxes)
        {
            if (!Ui.TryCents(box.Text, out var cents))
            {
                Say("Valor inválido em " + ErpPaymentMethods.Label(method) + " (digite zero se não houver).", true);
                box.Focus();
                return;
            }
            counted.Add(new ErpClosingTender(method, cents, 0));
        }
        if (MessageBox.Show(
                "Fechar o seu caixa com os valores contados?\n\nDepois de fechado, a contagem não pode ser refeita: o responsável confere no Central Gestão.",
                "Fechar o meu caixa", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Only a front state that explicitly denies closing blocks here; a null front state lets
        // the request go to the server.
        if (Pdv.Front is { CanClose: false }) { Say("Seu usuário não tem a permissão \"PDV Caixa — Supermercado: fechar caixa\". Peça ao administrador.", true); return; }
        try
        {
            Say("Enviando as vendas e fechando o seu caixa no Central Gestão...");
            // Blank notes are sent as null.
            var (message, report) = await Pdv.CloseCashAsync(counted, string.IsNullOrWhiteSpace(CloseNotesBox.Text) ? null : CloseNotesBox.Text.Trim(), null);
            var warning = PrintReport(report, reprint: false);
            // Reprint is enabled even when printing failed, since the report is kept for
            // reprinting.
            ReprintButton.IsEnabled = true;
            MessageBox.Show(
                message + "\n\nEntregue a folha de fechamento, o dinheiro e os comprovantes ao responsável.",
                "Caixa fechado", MessageBoxButton.OK, MessageBoxImage.Information);
            // A copy of the front state with no session is drawn, so the screen shows the closed
            // state without refetching; a null front state stays null.
            ShowSession(Pdv.Front is { } front ? front with { SessionId = null, SessionIsMine = false } : null);
            // ShowSession replaces the status line, so a failed sheet is told again after it.
            if (warning is not null) Say("Impressão da folha de fechamento: " + warning, true);
        }
        catch (Exception ex) { Say(App.Friendly(ex), true); }
    }

    private void ReprintClick(object? sender, RoutedEventArgs e)
    {
        if (Pdv.LastCloseReport is not { } report) { Say("Ainda não houve fechamento neste computador.", true); return; }
        if (PrintReport(report, reprint: true) is null) Say("Folha do último fechamento reimpressa.");
    }

    /// <summary>Returns the printing warning, or null when every copy was printed.</summary>
    private string? PrintReport(JsonElement report, bool reprint)
    {
        var (cols, cut) = Layout();
        // Copies are clamped to 1 through 3, for example 5 gives 3 and 0 gives 1. The loop stops
        // at the first copy that fails to print.
        int copies = Math.Clamp(Pdv.Front?.ReportCopies ?? 1, 1, 3);
        string? warning = null;
        for (int copy = 1; copy <= copies && warning is null; copy++)
        {
            // A reprint marks every copy "(2a via)". An original is numbered only when there is
            // more than one copy.
            string? note = reprint ? "(2a via)" : copies > 1 ? $"Via {copy} de {copies}" : null;
            warning = Print(ErpReceipts.CashReport(report, Pdv.CompanyName ?? "", Pdv.BranchName ?? "", cols, cut, note), "Folha de fechamento");
        }
        // The warning is shown here, so ReprintClick only needs to report success.
        if (warning is not null) Say("Impressão da folha de fechamento: " + warning, true);
        return warning;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Marking the key handled keeps Escape from going further once the window closes.
        Close(); e.Handled = true;
    }

    private void BackClick(object? sender, RoutedEventArgs e) => Close();

}
