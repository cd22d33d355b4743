/*
 * Drives the sign-in window through three steps: credentials, an optional authenticator code, then
 * choosing the company and branch, after which the main window opens. LoginClick calls
 * Pdv.LoginAsync and then does one of four things: reveals the code panel, closes as a dialog in
 * reauthentication mode, opens the main window directly, or switches to the context panel.
 * Choosing a membership asks Pdv to prepare this terminal, and only after that is Continue
 * enabled. The opened flag links OpenMain to the Closed handler, so closing the window without
 * reaching the main window shuts the application down.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BridaLin.Core.Erp;

namespace BridaLin.Desktop;

/// <summary>
/// Login contra o Central Gestão (e-mail + senha + código do autenticador quando pedido) e escolha da
/// empresa/estabelecimento a que este computador pertence.
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// Set only by OpenMain, just before Close, so the Closed handler knows the main window took
    /// over.
    /// </summary>
    private bool opened;

    public LoginWindow() : this(false) { }

    /// <summary>
    /// <paramref name="reauthenticate"/>: o token acabou enquanto havia vendas guardadas — pede só a senha
    /// (e o código, se a conta tiver 2FA), com o e-mail já preenchido.
    /// </summary>
    public LoginWindow(bool reauthenticate)
    {
        InitializeComponent();
        Reauthenticate = reauthenticate;
        ServerBox.Text = Pdv.Server;
        EmailBox.Text = Pdv.Email ?? "";
        if (reauthenticate)
        {
            EmailBox.IsEnabled = false;
            StatusText.Foreground = Brushes.Khaki;
            StatusText.Text = "O acesso ao Central Gestão venceu. Digite sua senha para continuar (as vendas estão guardadas).";
        }
        Loaded += (_, _) => (string.IsNullOrEmpty(EmailBox.Text) ? (IInputElement)EmailBox : PasswordBox).Focus();
        // Only in normal mode does closing this window end the application. In reauthentication
        // mode the sale screen is still open behind it.
        if (!reauthenticate) Closed += (_, _) => { if (!opened) Application.Current.Shutdown(); };
    }

    private ErpPdv Pdv => App.Pdv;

    /// <summary>Reautenticação em segundo plano: ao confirmar, fecha com sucesso (a tela de venda segue).</summary>
    public bool Reauthenticate { get; }

    /// <summary>
    /// LoginButton is disabled while a login is awaiting, so Enter cannot start a second attempt at
    /// the same time.
    /// </summary>
    private void FieldKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter && LoginButton.IsEnabled) LoginClick(sender, e); }

    private void SaveServerClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Changing the server is refused while stored sales are still unsent. After a change,
            // the box is reloaded from Pdv.Server so it shows the value actually kept.
            if (Pdv.PendingCount() > 0)
                throw new InvalidOperationException("Há vendas guardadas que ainda não foram enviadas. Envie antes de trocar o servidor.");
            Pdv.ChangeServer(ServerBox.Text);
            ServerBox.Text = Pdv.Server;
            StatusText.Text = "Servidor salvo.";
        }
        catch (Exception ex) { StatusText.Text = App.Friendly(ex); }
    }

    private async void LoginClick(object sender, RoutedEventArgs e)
    {
        StatusText.Foreground = Brushes.LightSalmon;
        StatusText.Text = "Entrando...";
        LoginButton.IsEnabled = false;
        try
        {
            // The code is sent only once the code panel is visible, so the first attempt goes with
            // email and password alone.
            var r = await Pdv.LoginAsync(EmailBox.Text, PasswordBox.Password,
                OtpPanel.Visibility == Visibility.Visible ? OtpBox.Text : null);
            // When a code is requested, the method returns early and the password stays filled in,
            // so the next Enter sends it again together with the code.
            if (r.OtpRequired)
            {
                OtpPanel.Visibility = Visibility.Visible;
                StatusText.Foreground = Brushes.Khaki;
                StatusText.Text = r.OtpInvalid ? "Código inválido. Digite o código atual do aplicativo." : "Digite o código do aplicativo autenticador.";
                OtpBox.Clear();
                OtpBox.Focus();
                return;
            }
            PasswordBox.Clear();
            OtpBox.Clear();
            if (!Pdv.Online && r.Message != null)
                MessageBox.Show(r.Message, "Sem internet", MessageBoxButton.OK, MessageBoxImage.Information);
            if (Reauthenticate)
            {
                // Reautenticação de fundo: basta um token renovado — a tela que já está aberta segue.
                DialogResult = true;
                return;
            }
            // Skips the company choice when Pdv is ready and is either offline or already has a
            // company. Otherwise the user must pick a membership.
            if (Pdv.IsReady && (!Pdv.Online || Pdv.CompanyId != null)) { OpenMain(); return; }
            ShowContext();
        }
        catch (Exception ex)
        {
            StatusText.Text = App.Friendly(ex);
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private void ShowContext()
    {
        CredentialsPanel.Visibility = Visibility.Collapsed;
        ContextPanel.Visibility = Visibility.Visible;
        StatusText.Text = "";
        WelcomeText.Text = "Olá, " + Pdv.UserName + ". Escolha onde este caixa vai trabalhar.";
        MembershipBox.ItemsSource = Pdv.Memberships;
        var cur = Pdv.Memberships.FirstOrDefault(m => m.CompanyId == Pdv.CompanyId && m.BranchId == Pdv.BranchId);
        // Preselects the membership that matches the saved company and branch, or the only one if
        // exactly one exists. Otherwise nothing is selected and the user must choose.
        MembershipBox.SelectedItem = cur ?? (Pdv.Memberships.Count == 1 ? Pdv.Memberships[0] : null);
        if (Pdv.Memberships.Count == 0)
            StatusText.Text = "Seu usuário não está ligado a nenhuma filial. Peça ao administrador do Central Gestão.";
    }

    /// <summary>Escolher o estabelecimento já consulta o terminal deste computador lá na nuvem.</summary>
    private async void MembershipChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (MembershipBox.SelectedItem is not ErpMembership m) return;
        TerminalInfoText.Text = "";
        StatusText.Text = "Preparando o caixa deste computador...";
        // Continue stays disabled until SelectMembershipAsync succeeds, so a failed preparation
        // leaves it off and shows the error.
        ContinueButton.IsEnabled = false;
        try
        {
            await Pdv.SelectMembershipAsync(m);
            var st = Pdv.Front;
            TerminalInfoText.Text = "Este computador é o " + st.Terminal.Name + "."
                + (st.SessionId == null ? " Caixa fechado: você abre o seu caixa ao entrar."
                   : st.SessionIsMine ? " Seu caixa está aberto."
                   : " Caixa aberto por " + st.SessionOwnerName + ": ele precisa fechar o caixa dele.");
            StatusText.Text = "";
            ContinueButton.IsEnabled = true;
        }
        catch (Exception ex) { StatusText.Text = App.Friendly(ex); }
    }

    private void ContinueClick(object sender, RoutedEventArgs e)
    {
        // Rechecks that a company and a terminal were actually set, because the selection handler
        // may have failed.
        if (MembershipBox.SelectedItem is not ErpMembership || Pdv.CompanyId == null || Pdv.TerminalId == null)
        {
            StatusText.Text = "Escolha a empresa e a filial.";
            return;
        }
        OpenMain();
    }

    private void OpenMain()
    {
        opened = true;
        var main = new MainWindow();
        Application.Current.MainWindow = main;
        main.Show();
        Close();
    }
}
