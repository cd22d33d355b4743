/*
 * Shared pieces for the code-built POS dialogs. It provides pt-BR money formatting, parsing of
 * typed amounts and quantities, a set of dark-theme brushes, and factories for labels, text boxes,
 * buttons and a framed window. InputDialog, SupervisorDialog and ProductSearchDialog each build a
 * StackPanel with these helpers, wrap it with Frame, and expose ShowDialog. Their results are read
 * from properties after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BridaLin.Desktop;

/// <summary>Formatações e componentes de tela compartilhados pelas janelas do PDV.</summary>
internal static class Ui
{
    /// <summary>
    /// Every amount is formatted with the pt-BR culture, so output uses its currency symbol and a
    /// comma as the decimal separator.
    /// </summary>
    public static readonly System.Globalization.CultureInfo Br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    public static readonly Brush Back = new SolidColorBrush(Color.FromRgb(7, 22, 44));
    public static readonly Brush Panel = new SolidColorBrush(Color.FromRgb(12, 35, 64));
    public static readonly Brush Field = new SolidColorBrush(Color.FromRgb(5, 21, 40));
    public static readonly Brush Text = new SolidColorBrush(Color.FromRgb(226, 232, 240));
    public static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(148, 163, 184));
    public static readonly Brush Green = new SolidColorBrush(Color.FromRgb(16, 185, 129));
    public static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(51, 65, 85));
    public static readonly Brush Red = new SolidColorBrush(Color.FromRgb(252, 165, 165));
    /// <summary>
    /// Integer cents are divided by 100 as a decimal, so 150050 becomes 1500.50 and is shown with
    /// two decimals.
    /// </summary>
    public static string Money(long cents) => (cents / 100m).ToString("C2", Br);
    public static string Money(decimal value) => value.ToString("C2", Br);

    /// <summary>Converte digitação livre ("1500", "15,00", "R$ 15" ou "15.00") para centavos.</summary>
    public static bool TryCents(string text, out long cents)
    {
        cents = 0;
        // Removes the currency symbol and all spaces, including thousands spaces such as "1 500".
        var cleaned = (text ?? "").Replace("R$", "").Replace(" ", "").Trim();
        if (cleaned.Length == 0) return false;
        // When both separators appear, dots are taken as thousands separators: "1.500,50" becomes
        // "1500,50" and then 150050 cents.
        if (cleaned.Contains(',') && cleaned.Contains('.')) cleaned = cleaned.Replace(".", "");
        // Any remaining comma becomes the decimal point: "15,00" gives 1500 cents. Note that
        // "1,500" becomes "1.500", which gives 150 cents.
        cleaned = cleaned.Replace(',', '.');
        // Negative values fail. Text that is not a number also fails, with cents left at 0.
        if (!decimal.TryParse(cleaned, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 0)
            return false;
        // Rounds half away from zero: "0,005" becomes 0.5, which rounds to 1 cent. Plain "1500"
        // gives 150000 cents.
        cents = (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// Accepts either a comma or a dot as the decimal mark. Zero, negative or unparseable text
    /// returns false.
    /// </summary>
    public static bool TryQuantity(string text, out decimal quantity)
        => decimal.TryParse((text ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out quantity)
           && quantity > 0;

    public static Window Frame(string title, double width, UIElement content)
    {
        // Height follows the content, and the window opens centred on its owner.
        var window = new Window { Title = title, Width = width, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Back };
        window.Content = new Border { Margin = new Thickness(14), Padding = new Thickness(18), Background = Panel, CornerRadius = new CornerRadius(8), Child = content };
        // O owner precisa ser uma janela viva — owner morto faz ShowDialog modal
        // bloquear todo o executável em app de WPF puro, sem dialog retornando.
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive && x != window)
                    ?? Application.Current?.MainWindow;
        // Prefers the active window; if none is active, falls back to MainWindow. The owner is
        // assigned only when that window is loaded and is not the new window itself.
        if (owner is not null && owner.IsLoaded && owner != window) window.Owner = owner;
        return window;
    }

    public static TextBlock Label(string text, Brush? color = null, double size = 12, bool bold = true) => new()
    {
        Text = text,
        Foreground = color ?? Muted,
        FontSize = size,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Margin = new Thickness(0, 0, 0, 5),
        TextWrapping = TextWrapping.Wrap
    };

    public static TextBox Box(string value = "", double size = 16) => new()
    {
        Text = value,
        FontSize = size,
        Padding = new Thickness(8, 6, 8, 6),
        Background = Field,
        Foreground = Text,
        BorderBrush = Gray,
        Margin = new Thickness(0, 0, 0, 12)
    };

    public static Button Button(string text, Brush back, RoutedEventHandler click) => MakeButton(text, back, click);

    /// <summary>
    /// Every button gets white bold text and a left margin, so a row of buttons is evenly spaced.
    /// </summary>
    private static Button MakeButton(string text, Brush back, RoutedEventHandler click)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(6, 0, 0, 0), Background = back, Foreground = Brushes.White, FontWeight = FontWeights.Bold };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Buttons keep the given order and are right-aligned.
    /// </summary>
    public static StackPanel Buttons(params Button[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var button in buttons) panel.Children.Add(button);
        return panel;
    }
}

/// <summary>Diálogo simples de texto (busca de cliente, chave de crédito...).</summary>
internal sealed class InputDialog
{
    private readonly Window window;
    private readonly TextBox box;
    public string InputText => box.Text;

    public InputDialog(string title, string prompt, string initialValue = "")
    {
        var stack = new StackPanel();
        stack.Children.Add(Ui.Label(prompt, Ui.Text, 14, true));
        box = Ui.Box(initialValue, 18);
        stack.Children.Add(box);
        window = Ui.Frame(title, 460, stack);
        // Setting DialogResult closes the window, and that value is what ShowDialog returns.
        var ok = Ui.Button("CONFIRMAR [ENTER]", Ui.Green, (_, _) => { window.DialogResult = true; });
        // IsDefault and IsCancel link Enter and Esc to these buttons.
        ok.IsDefault = true;
        var cancel = Ui.Button("CANCELAR [ESC]", Ui.Gray, (_, _) => { window.DialogResult = false; });
        cancel.IsCancel = true;
        stack.Children.Add(Ui.Buttons(ok, cancel));
        // Focus goes to the box with its text selected, so typing replaces the initial value.
        window.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
    }

    public bool? ShowDialog() => window.ShowDialog();
}

/// <summary>Login rápido de supervisor para liberar cancelamentos, sangria, suprimento ou inclusão de produto.</summary>
internal sealed class SupervisorDialog
{
    private readonly Window window;
    /// <summary>
    /// Set only after the server authorizes. It stays null when the dialog is cancelled or
    /// authorization fails.
    /// </summary>
    public string? Token { get; private set; }
    public string? SupervisorEmail { get; private set; }

    public SupervisorDialog(string operation, string permission)
    {
        var stack = new StackPanel();
        stack.Children.Add(Ui.Label("AUTORIZAÇÃO DO GERENTE", new SolidColorBrush(Color.FromRgb(252, 211, 77)), 14, true));
        stack.Children.Add(Ui.Label($"Seu usuário não pode {operation}. O gerente entra com o usuário dele do Central Gestão para autorizar.", Ui.Text, 13, false));
        stack.Children.Add(Ui.Label("E-MAIL DO GERENTE"));
        var email = Ui.Box();
        stack.Children.Add(email);
        stack.Children.Add(Ui.Label("SENHA"));
        var password = new PasswordBox { FontSize = 16, Padding = new Thickness(8, 6, 8, 6), Background = Ui.Field, Foreground = Ui.Text, BorderBrush = Ui.Gray, Margin = new Thickness(0, 0, 0, 12) };
        stack.Children.Add(password);
        var otpLabel = Ui.Label("CÓDIGO DO APLICATIVO AUTENTICADOR (se o gerente usar)");
        var otp = Ui.Box();
        stack.Children.Add(otpLabel);
        stack.Children.Add(otp);
        var status = Ui.Label("", Ui.Red, 13, false);
        stack.Children.Add(status);
        window = Ui.Frame("Autorização do gerente", 460, stack);
        // Declared before assignment so the click handler can refer to the button it belongs to.
        System.Windows.Controls.Button? ok = null;
        ok = Ui.Button("AUTORIZAR", Ui.Green, async (_, _) =>
        {
            // The button is disabled while the request runs so a second click cannot send a second
            // request. Finally re-enables it.
            ok!.IsEnabled = false; status.Text = "Conferindo no Central Gestão...";
            try
            {
                // A blank authenticator code is sent as null. The permission being requested goes
                // along with the credentials.
                Token = await App.Pdv.AuthorizeSupervisorAsync(
                    email.Text, password.Password, string.IsNullOrWhiteSpace(otp.Text) ? null : otp.Text, permission);
                SupervisorEmail = email.Text.Trim();
                window.DialogResult = true;
            }
            catch (Exception ex) { status.Text = App.Friendly(ex); password.Clear(); }
            finally { ok.IsEnabled = true; }
        });
        ok.IsDefault = true;
        var cancel = Ui.Button("CANCELAR", Ui.Gray, (_, _) => { window.DialogResult = false; });
        cancel.IsCancel = true;
        stack.Children.Add(Ui.Buttons(ok, cancel));
        window.Loaded += (_, _) => email.Focus();
    }

    public bool? ShowDialog() => window.ShowDialog();
}

/// <summary>Busca rápida de produto por nome, código, referência ou SKU.</summary>
internal sealed class ProductSearchDialog
{
    private readonly Window window;
    private readonly ListView list;
    private readonly TextBox query;

    public string? SelectedCode { get; private set; }

    public ProductSearchDialog()
    {
        var stack = new StackPanel();
        stack.Children.Add(Ui.Label("DIGITE PARTE DO NOME OU DO CÓDIGO", Ui.Muted, 12, true));
        query = Ui.Box();
        stack.Children.Add(query);
        // Column values bind by name to the properties of Row.
        list = new ListView { Height = 380, Background = Brushes.White, FontSize = 14 };
        var grid = new GridView();
        grid.Columns.Add(new GridViewColumn { Header = "Produto", Width = 420, DisplayMemberBinding = new System.Windows.Data.Binding("Name") });
        grid.Columns.Add(new GridViewColumn { Header = "Un", Width = 50, DisplayMemberBinding = new System.Windows.Data.Binding("Unit") });
        grid.Columns.Add(new GridViewColumn { Header = "Preço", Width = 110, DisplayMemberBinding = new System.Windows.Data.Binding("Price") });
        list.View = grid;
        stack.Children.Add(list);
        // The list reloads on every keystroke.
        query.TextChanged += (_, _) => Reload();
        window = Ui.Frame("Pesquisar produto [F2]", 680, stack);
        query.PreviewKeyDown += (_, e) =>
        {
            // Down moves from no selection (-1) to the first row and stops at the last. Up stops
            // at the first row. The keys are handled on the box so typing keeps focus.
            if (e.Key == Key.Down && list.Items.Count > 0) { list.SelectedIndex = Math.Min(list.SelectedIndex + 1, list.Items.Count - 1); list.ScrollIntoView(list.SelectedItem); e.Handled = true; }
            else if (e.Key == Key.Up && list.SelectedIndex > 0) { list.SelectedIndex--; list.ScrollIntoView(list.SelectedItem); e.Handled = true; }
            else if (e.Key == Key.Enter) { Choose(); e.Handled = true; }
        };
        list.MouseDoubleClick += (_, _) => Choose();
        var ok = Ui.Button("LANÇAR [ENTER]", Ui.Green, (_, _) => Choose());
        var cancel = Ui.Button("FECHAR [ESC]", Ui.Gray, (_, _) => { window.DialogResult = false; });
        cancel.IsCancel = true;
        stack.Children.Add(Ui.Buttons(ok, cancel));
        window.Loaded += (_, _) => { query.Focus(); Reload(); };
    }

    private sealed record Row(string Id, string Name, string Unit, string Price, string Code);

    private void Reload()
    {
        // Shows at most 60 results, and prices are formatted from cents.
        list.ItemsSource = App.Pdv.SearchProducts(query.Text, 60)
            .Select(p => new Row(p.id, p.desc, p.unit, Ui.Money(p.priceCents), p.barcode)).ToList();
        // The first result is preselected, so Enter picks it without any arrow keys.
        if (list.Items.Count > 0) list.SelectedIndex = 0;
    }

    private void Choose()
    {
        // With no row selected, nothing happens and the dialog stays open.
        if (list.SelectedItem is not Row row) return;
        // The barcode is returned, or the product id when there is no barcode.
        SelectedCode = row.Code ?? row.Id;
        window.DialogResult = true;
    }

    public bool? ShowDialog() => window.ShowDialog();
}
