/*
 * Runs the main point-of-sale screen. The header shows the company, the operator, the connection,
 * the cash session, the sales queue and the product catalog, all read from App.Pdv. Two
 * DispatcherTimers drive background work: queued sales are sent every 30 seconds, and the catalog
 * is synced silently every 15 minutes. Function keys open the sale, cash, sales and peripheral
 * dialogs, and each dialog is followed by RefreshHeader. The busy flag lets only one send or
 * catalog sync run at a time. The switching flag tells an operator change apart from a real exit,
 * so closing the window behaves differently in each case.
 */
using System.Globalization;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BridaLin.Core;
using BridaLin.Core.Erp;

namespace BridaLin.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared guard for BackgroundSendAsync and SyncCatalogAsync. While it is set, any further call
    /// returns at once and does nothing, so a timer tick that lands during a manual send or sync is
    /// dropped, not queued. DispatcherTimer ticks run on the UI thread, so a plain bool is enough
    /// here.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Null whenever the customer display is not open. It is passed to CheckoutWindow, so a sale
    /// started without the display gets null.
    /// </summary>
    private CustomerDisplayWindow? customerDisplay;
    private readonly DispatcherTimer syncTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer catalogTimer = new() { Interval = TimeSpan.FromMinutes(15) };
    private ErpPdv Pdv => App.Pdv;

    public MainWindow()
    {
        InitializeComponent();
        // Both timers start only in Loaded, after the header has been filled once.
        syncTimer.Tick += async (_, _) => await BackgroundSendAsync();
        catalogTimer.Tick += async (_, _) => await SyncCatalogAsync(silent: true);
        Loaded += async (_, _) =>
        {
            RefreshHeader();
            syncTimer.Start();
            catalogTimer.Start();
            // Startup runs after the timers start. A tick that fires during startup meets busy and
            // is skipped.
            await StartupAsync();
        };
        Closing += (_, e) =>
        {
            // The prompt appears only on a real exit with queued sales. Any answer other than Yes
            // cancels the close.
            if (!switching && Pdv.PendingCount() > 0 && MessageBox.Show(
                    "Há vendas guardadas que ainda não chegaram ao Central Gestão. Elas serão enviadas quando você abrir o PDV de novo com internet.\n\nSair mesmo assim?",
                    "Sair", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                e.Cancel = true;
        };
        Closed += (_, _) =>
        {
            syncTimer.Stop();
            catalogTimer.Stop();
            customerDisplay?.Close();
            // During an operator switch the login window has already become MainWindow, so the
            // application must not shut down.
            if (!switching) Application.Current.Shutdown();
        };
    }

    private void Say(string text, bool error = false)
    {
        StatusText.Foreground = error
            ? Ui.Red
            : new SolidColorBrush(Color.FromRgb(56, 189, 248));
        // Each message is prefixed with the local time as HH:mm.
        StatusText.Text = $"{DateTime.Now:HH:mm}  {text}";
    }

    private async Task StartupAsync()
    {
        var local = Pdv.LocalCatalogInfo();
        // Syncs at startup only when online and the local catalog is missing, empty or older than
        // 900 seconds. For example, a catalog synced 1,000 seconds ago triggers a sync; one synced
        // 600 seconds ago does not.
        if (Pdv.Online && (local == null || local.Products == 0
            || DateTimeOffset.UtcNow.ToUnixTimeSeconds() - local.SyncedAt > 900))
            await SyncCatalogAsync(silent: false);
        // The cash session is refreshed after the catalog and before sending, and the header is
        // rebuilt last with the results of all three.
        await RefreshCashAsync();
        await BackgroundSendAsync();
        RefreshHeader();
    }

    /// <summary>Atualiza cabeçalho, conexão e fila. Sempre chamado na thread da interface.</summary>
    public void RefreshHeader()
    {
        EstablishmentText.Text = $"{Pdv.CompanyName} — {Pdv.BranchName}";
        TerminalText.Text = $"Terminal: {Pdv.TerminalName}";
        OperatorText.Text = $"Operador: {Pdv.UserName} ({Pdv.Email})";
        ServerText.Text = "Central Gestão: " + Pdv.Server;
        // The indicator is green only when online with a valid password. A password that needs
        // renewing takes precedence over the offline text.
        var green = Pdv.Online && !Pdv.NeedsPassword;
        ConnectionBorder.Background = new SolidColorBrush(green
            ? Color.FromRgb(6, 78, 59) : Color.FromRgb(127, 29, 29));
        ConnectionText.Foreground = new SolidColorBrush(green
            ? Color.FromRgb(110, 231, 183) : Color.FromRgb(254, 202, 202));
        ConnectionText.Text = Pdv.NeedsPassword ? "● ACESSO VENCIDO — DIGITE A SENHA"
            : green ? "● CONECTADO AO CENTRAL GESTÃO" : "● SEM INTERNET — VENDAS FICAM GUARDADAS";

        // Three cases in order: this operator's session is open, someone else's session (from
        // Front) is open, or no session is open.
        CashText.Text = Pdv.CashSessionId != null ? "SEU CAIXA ESTÁ ABERTO"
            : Pdv.Front?.SessionId != null ? "CAIXA ABERTO POR " + Pdv.Front.SessionOwnerName?.ToUpperInvariant()
            : "CAIXA FECHADO";

        var pending = Pdv.PendingCount();
        var rejected = Pdv.ListQueue("REJECTED").Count;
        PendingText.Text = (pending > 0 ? $"{pending} venda(s) guardada(s) aguardando envio" : "Todas as vendas enviadas")
            + (rejected > 0 ? $"  |  {rejected} recusada(s): veja em VENDAS [F3]" : "");

        var info = Pdv.LocalCatalogInfo();
        // The property pattern needs info to be non-null and Products to be non-zero before the
        // sync time is shown.
        CatalogText.Text = info is { Products: not 0 }
            ? $"{info.Products} produtos — atualizados {DateTimeOffset.FromUnixTimeSeconds(info.SyncedAt).ToLocalTime():dd/MM HH:mm}"
            : "Produtos ainda não baixados";
    }

    /// <summary>Garante a senha vigente antes de operar; abre o login (em modo senha) quando vencida.</summary>
    private async Task<bool> EnsurePasswordAsync()
    {
        // Without a pending password renewal, no dialog appears and the result is true.
        if (!Pdv.NeedsPassword) return true;
        var login = new LoginWindow(reauthenticate: true) { Owner = this };
        var ok = login.ShowDialog() == true;
        RefreshHeader();
        // After a successful re-login, the queued sales are sent right away instead of waiting for
        // the timer.
        if (ok) await BackgroundSendAsync();
        return ok;
    }

    private async Task RefreshCashAsync()
    {
        try
        {
            // Picks the message from the refreshed state: no session, this operator's session, or
            // another operator's session, which blocks opening a new one.
            var state = await Pdv.RefreshCashSessionAsync();
            if (state.SessionId == null)
                Say("Seu caixa está fechado. Abra o seu caixa em [F2] para vender.");
            else if (state.SessionIsMine)
                Say($"Seu caixa está aberto desde {Local(state.OpenedAt)}. Pronto para vender.");
            else
                Say($"Este caixa está aberto por {state.SessionOwnerName}. Ele precisa entrar e fechar o caixa " +
                    "dele (ou o responsável fecha pelo Central Gestão) antes de você abrir o seu.", error: true);
        }
        catch (ErpOfflineException)
        {
            // Offline, the message depends on the locally known session, because a session can
            // only be opened with a connection.
            Say(Pdv.CashSessionId == null
                ? "Sem internet: para abrir o caixa é preciso conexão."
                : "Sem internet: vendendo com o seu caixa aberto; as vendas ficam guardadas.", error: true);
        }
        catch (Exception ex) { Say(App.Friendly(ex), error: true); }
        RefreshHeader();
    }

    /// <summary>Horário UTC do servidor em horário local.</summary>
    public static string Local(string? utc) =>
        DateTimeOffset.TryParse(utc + (utc != null && !utc.EndsWith('Z') ? "Z" : ""),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) : utc ?? "";

    /// <summary>Envia a fila em segundo plano. Sempre chamado na thread da interface.</summary>
    private async Task BackgroundSendAsync()
    {
        // A call that arrives while a send or sync is running simply returns.
        if (busy) return;
        busy = true;
        try
        {
            // Sends only when sales are queued and the password is valid. Otherwise, when offline
            // with a saved login, a successful ping is followed by a cash-session refresh.
            if (Pdv.PendingCount() > 0 && !Pdv.NeedsPassword)
            {
                var outcomes = await Pdv.SendPendingAsync();
                var sent = outcomes.Count(r => r.Sent);
                var rejected = outcomes.Where(r => r.Rejected).ToList();
                if (sent > 0) Say($"{sent} venda(s) guardada(s) enviada(s) ao Central Gestão.");
                // Only the first rejection's error text is shown, together with the total count.
                if (rejected.Count > 0) Say($"O Central Gestão recusou {rejected.Count} venda(s): {rejected[0].Error} Veja em VENDAS [F3].", error: true);
            }
            else if (!Pdv.Online && Pdv.HasSavedLogin && await Pdv.Client.PingAsync())
                await Pdv.RefreshCashSessionAsync();
        }
        catch (ErpException ex) when (ex.IsUnauthorized) { Say(ex.Message, error: true); }
        catch (ErpOfflineException) { }
        catch (Exception ex) { Say(App.Friendly(ex), error: true); }
        finally { busy = false; RefreshHeader(); }
    }

    /// <summary>Baixa produtos + estado do caixa. Sempre chamado na thread da interface.</summary>
    private async Task SyncCatalogAsync(bool silent)
    {
        // Skipped when a password is needed or another send or sync is running.
        if (Pdv.NeedsPassword || busy) return;
        busy = true;
        try
        {
            if (!silent) Say("Recebendo produtos e preços do Central Gestão...");
            // Progress is created on the UI thread, so its callbacks come back on the dispatcher.
            // In silent mode they are ignored.
            var progress = new Progress<string>(m => { if (!silent) Say(m); });
            var count = await Pdv.SyncCatalogAsync(progress);
            // Settings are refreshed only after the catalog sync succeeds; if the catalog sync
            // throws, this is skipped.
            await Pdv.RefreshSettingsAsync();
            if (!silent) Say($"{count} produtos e preços atualizados do Central Gestão.");
        }
        catch (ErpOfflineException) { if (!silent) Say("Sem internet: usando os produtos baixados por último.", error: true); }
        catch (Exception ex) { if (!silent) Say(App.Friendly(ex), error: true); }
        finally { busy = false; RefreshHeader(); }
    }

    // --- ações do PDV ---

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Keys not listed here return without setting Handled, so focused controls still receive
        // them.
        switch (e.Key)
        {
            case Key.F1: SellClick(sender, e); break;
            case Key.F2: CashClick(sender, e); break;
            case Key.F3: SalesClick(sender, e); break;
            case Key.F4: SendNowClick(sender, e); break;
            case Key.F5: SyncCatalogClick(sender, e); break;
            case Key.F6: PeripheralsClick(sender, e); break;
            case Key.F7: CustomerDisplayClick(sender, e); break;
            case Key.F9: SwitchUserClick(sender, e); break;
            case Key.Escape: ExitClick(sender, e); break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// The checks run in order: password, then the pos.sale permission, then a downloaded catalog,
    /// then an open cash session owned by this operator.
    /// </summary>
    private async void SellClick(object sender, RoutedEventArgs e)
    {
        if (!await EnsurePasswordAsync()) return;
        if (!Pdv.Can("pos.sale"))
        {
            Say("Seu usuário não tem permissão para vender. Peça ao administrador do Central Gestão.", true);
            return;
        }
        var info = Pdv.LocalCatalogInfo();
        if (info == null || info.Products <= 0)
        {
            Say("Os produtos ainda não foram baixados. Conecte a internet e use [F5].", true);
            return;
        }
        // Offline, the check relies on the last known CashSessionId.
        if (Pdv.Online) await RefreshCashAsync();
        if (Pdv.CashSessionId == null)
        {
            // When another operator's session is open, the sale is refused, and no cash dialog is
            // offered.
            if (Pdv.Front?.SessionId != null)
            {
                Say($"Este caixa está aberto por {Pdv.Front.SessionOwnerName}. Ele precisa fechar o caixa dele antes.", true);
                return;
            }
            Say("Abra o seu caixa antes de vender.", true);
            new CashShiftWindow { Owner = this }.ShowDialog();
            RefreshHeader();
            // Checkout opens only if the cash dialog actually opened a session.
            if (Pdv.CashSessionId == null) return;
        }
        // The send timer is paused during checkout and restarted in finally even if the dialog
        // throws. Queued sales are then sent at once.
        syncTimer.Stop();
        try
        {
            new CheckoutWindow(customerDisplay) { Owner = this }.ShowDialog();
        }
        finally
        {
            syncTimer.Start();
            RefreshHeader();
        }
        await BackgroundSendAsync();
    }

    private async void CashClick(object sender, RoutedEventArgs e)
    {
        if (!await EnsurePasswordAsync()) return;
        new CashShiftWindow { Owner = this }.ShowDialog();
        RefreshHeader();
    }

    private void SalesClick(object sender, RoutedEventArgs e)
    {
        // The header is rebuilt afterwards so it shows whatever the dialog changed.
        new SalesWindow { Owner = this }.ShowDialog();
        RefreshHeader();
    }

    private async void SendNowClick(object sender, RoutedEventArgs e)
    {
        if (!await EnsurePasswordAsync()) return;
        // With nothing queued, no send is attempted.
        if (Pdv.PendingCount() == 0)
        {
            Say("Não há vendas guardadas: todas já estão no Central Gestão.");
            return;
        }
        Say("Enviando vendas guardadas...");
        await BackgroundSendAsync();
        // Checked after the attempt, which may have changed the online state.
        if (!Pdv.Online) Say("Sem internet. As vendas continuam guardadas e serão enviadas quando a conexão voltar.", error: true);
    }

    private async void SyncCatalogClick(object sender, RoutedEventArgs e)
    {
        if (!await EnsurePasswordAsync()) return;
        await SyncCatalogAsync(silent: false);
    }

    private void PeripheralsClick(object sender, RoutedEventArgs e) =>
        new PeripheralsWindow(App.Database, App.Peripherals, App.DeviceKey) { Owner = this }.ShowDialog();

    private void CustomerDisplayClick(object sender, RoutedEventArgs e)
    {
        // Works as a toggle: if the display is already loaded, F7 closes it.
        if (customerDisplay is { IsLoaded: true })
        {
            customerDisplay.Close();
            customerDisplay = null;
            return;
        }
        customerDisplay = new CustomerDisplayWindow(App.Peripherals);
        // Clears the field when the display is closed directly, so the next F7 opens a fresh one.
        customerDisplay.Closed += (_, _) => customerDisplay = null;
        customerDisplay.Show();
    }

    /// <summary>
    /// Set only by SwitchUserClick. The Closing handler then skips the exit prompt, and the Closed
    /// handler skips Shutdown.
    /// </summary>
    private bool switching;

    private void SwitchUserClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Trocar o operador? O caixa aberto continua no nome de quem abriu até ser fechado.",
            "Trocar operador", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Pdv.Logout();
        // Must be set before Close so that the Closing and Closed handlers see it.
        switching = true;
        var login = new LoginWindow();
        // The login window becomes MainWindow before this window closes, so the application stays
        // alive.
        Application.Current.MainWindow = login;
        login.Show();
        Close();
    }

    private void ExitClick(object sender, RoutedEventArgs e) => Close();
}
