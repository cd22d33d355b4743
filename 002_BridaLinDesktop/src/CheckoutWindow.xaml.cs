/*
 * Runs the point-of-sale checkout screen. Scanned or typed codes go through AddClick to App.Pdv,
 * which adds lines to the current sale, and RefreshView then rebuilds the grid, totals, customer
 * line and suspended badge from that sale. Window_KeyDown maps the function keys to handlers for
 * search, quantity, discount, customer, suspend/resume, cancellation, payment, price check and
 * scale capture. The handlers share the sale, customer, consumerDoc and discountAuthToken fields.
 * Payment records the sale locally, tries to send it, and then prints, issues an NFC-e, opens the
 * drawer or puts the items back on screen. Almost every handler ends with KeepFocus so the next
 * scan lands in the barcode box.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BridaLin.Core.Erp;
using BridaLin.Core.Sales;

namespace BridaLin.Desktop;

public partial class CheckoutWindow : Window
{
    /// <summary>
    /// One grid row, built by RefreshView from a sale line with every number already formatted as
    /// text; IsCancelled stays a bool so ChangeQtyClick and CancelItemClick can refuse a cancelled
    /// selection.
    /// </summary>
    public sealed record DisplayItem(
        int Sequence,
        string Code,
        string Description,
        string Unit,
        string FormattedQuantity,
        string FormattedUnitPrice,
        string FormattedDiscount,
        string FormattedTotal,
        string StatusText,
        bool IsCancelled);

    /// <summary>
    /// The sale being rung up. StartNewSale replaces it for a fresh, resumed, retried or finished
    /// sale, so handlers read it each time instead of keeping a copy.
    /// </summary>
    private CurrentSale sale;
    /// <summary>
    /// When both customer and consumerDoc are set, RefreshView shows only the customer.
    /// </summary>
    private ErpCustomer? customer;
    private string? consumerDoc;
    /// <summary>
    /// Supervisor token from the last discount authorization, later passed to RecordSale; null when
    /// there was no supervisor, no discount, or it was cleared.
    /// </summary>
    private string? discountAuthToken;
    /// <summary>
    /// True from after RecordSale until PaymentClick's finally block, so OnClosing does not offer
    /// to suspend a sale that is already recorded.
    /// </summary>
    private bool finishing;
    /// <summary>
    /// Ticks once a second to update the clock and the connection chip; the Closed handler stops
    /// it.
    /// </summary>
    private readonly DispatcherTimer clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Both services are read from App on every use instead of being stored in this window.
    /// </summary>
    private ErpPdv Pdv => App.Pdv;
    private BridaLin.Core.Peripherals.PeripheralService Peripherals => App.Peripherals;

    public CheckoutWindow(CustomerDisplayWindow? customerDisplay = null)
    {
        // InitializeComponent must run first because StartNewSale and RefreshView write to the
        // XAML controls; focus is requested again on Loaded, once the window is shown.
        InitializeComponent();
        EstablishmentText.Text = $"{Pdv.CompanyName} — {Pdv.BranchName}";
        TerminalText.Text = Pdv.TerminalName ?? "";
        OperatorText.Text = $"OPERADOR: {Pdv.UserName}";
        // The connection chip is refreshed on the same tick, so a change in Pdv state shows within
        // about a second.
        clockTimer.Tick += (_, _) => { ClockText.Text = DateTime.Now.ToString("HH:mm:ss"); ShowConnection(); };
        clockTimer.Start();
        Closed += (_, _) => clockTimer.Stop();
        Closing += OnClosing;
        StartNewSale();
        Loaded += (_, _) => KeepFocus();
    }

    private void ShowConnection()
    {
        // Expired access counts as offline for the colours, and its text takes precedence over
        // both the online and the offline text.
        var online = Pdv.Online && !Pdv.NeedsPassword;
        ConnectionStateText.Text = Pdv.NeedsPassword ? "● ACESSO VENCIDO" : (online ? "● CONECTADO AO CENTRAL GESTÃO" : "● SEM INTERNET — VENDAS GUARDADAS");
        ConnectionStateText.Foreground = new SolidColorBrush(online ? Color.FromRgb(110, 231, 183) : Color.FromRgb(254, 202, 202));
        // The background is recoloured only when the text sits directly in a Border; otherwise
        // only the text colour changes.
        if (ConnectionStateText.Parent is Border chip) chip.Background = new SolidColorBrush(online ? Color.FromRgb(6, 95, 70) : Color.FromRgb(127, 29, 29));
    }

    private void Feedback(string text, bool warn = false)
    {
        // Each call replaces the previous message, so when two calls run in a row only the last
        // one is seen.
        FeedbackMessageText.Text = text;
        FeedbackMessageText.Foreground = warn ? Ui.Red : new SolidColorBrush(Color.FromRgb(56, 189, 248));
        // Warnings turn the text red and beep; normal messages are light blue and silent.
        if (warn) SystemSounds.Beep.Play();
    }

    private void StartNewSale(CurrentSale? restored = null)
    {
        // A restored sale (resumed or rebuilt after a rejection) keeps the customer, document and
        // token its caller set. Without one, Pdv opens a new sale and those three fields are
        // reset.
        sale = restored ?? Pdv.StartSale();
        if (restored == null) { customer = null; consumerDoc = null; discountAuthToken = null; }
        BarcodeInputBox.Clear();
        LastItemNameText.Text = "Caixa Livre — Passe o próximo item";
        LastItemDetailText.Text = "Aguardando bipagem...";
        LastItemPriceText.Text = "R$ 0,00";
        // The welcome text appears only for a fresh sale; callers that restore a sale write their
        // own message afterwards.
        if (restored == null) Feedback("Nova venda. Passe os produtos ou digite o código. [F2] pesquisa, [F8] pagamento.");
        // Customer-display errors are swallowed so a peripheral fault does not stop the till from
        // resetting.
        try { Peripherals.ClearCustomerDisplay(); } catch { }
        RefreshView();
        KeepFocus();
    }

    private void RefreshView()
    {
        // The code column drops a "COD:" prefix ("COD:123" shows as "123"). Quantity shows three
        // decimals when the item is weighed or fractional (0.85 becomes "0,850") and none
        // otherwise (2 becomes "2"). The line total is the gross value minus the line discount.
        var rows = sale.Items.Select(i => new DisplayItem(
            i.Sequence, i.BarcodeUsed.StartsWith("COD:", StringComparison.Ordinal) ? i.BarcodeUsed[4..] : i.BarcodeUsed, i.Description, i.Unit,
            (i.IsWeighed || i.Quantity != decimal.Truncate(i.Quantity)) ? i.Quantity.ToString("N3", Ui.Br) : i.Quantity.ToString("N0", Ui.Br),
            Ui.Money(i.UnitPriceCents), i.DiscountCents > 0 ? Ui.Money(i.DiscountCents) : "-",
            Ui.Money(ErpPdv.LineGrossCents(i.Quantity, i.UnitPriceCents) - i.DiscountCents), i.IsCancelled ? "CANCELADO" : "REGISTRADO", i.IsCancelled)).ToList();
        ItemsGrid.ItemsSource = rows;
        // Selecting and scrolling to the last row keeps the newest item visible and makes it the
        // default target for F3 and F7.
        if (rows.Count > 0) { ItemsGrid.SelectedIndex = rows.Count - 1; ItemsGrid.ScrollIntoView(ItemsGrid.SelectedItem); }
        // The subtotal adds the gross value of active lines before any discount. Discount and
        // total come from ErpPdv and are forced to zero when no active item remains.
        var subtotal = sale.Items.Where(i => !i.IsCancelled).Sum(i => ErpPdv.LineGrossCents(i.Quantity, i.UnitPriceCents));
        var total = sale.ActiveItemCount == 0 ? 0 : ErpPdv.TotalCents(sale);
        SubtotalText.Text = Ui.Money(subtotal);
        DiscountText.Text = Ui.Money(sale.ActiveItemCount == 0 ? 0 : ErpPdv.DiscountCents(sale));
        TotalPayableText.Text = Ui.Money(total);
        ItemCountText.Text = $"{sale.ActiveItemCount} itens na cesta";
        CustomerInfoText.Text = customer != null ? customer.Display : consumerDoc != null ? "CPF/CNPJ na nota: " + consumerDoc : "Não identificado (Consumidor Final)";
        // The suspended count is read again on every refresh, and the badge is hidden when it is
        // zero.
        var suspended = Pdv.ListSuspended().Count;
        SuspendedBadgeBorder.Visibility = suspended > 0 ? Visibility.Visible : Visibility.Collapsed;
        SuspendedBadgeText.Text = $"{suspended} Venda(s) Suspensa(s) [F6]";
    }

    private void KeepFocus()
    {
        // Queued at Input priority so the focus change runs after work already waiting on the
        // dispatcher, such as a closing dialog or the key event being handled.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            BarcodeInputBox.Focus();
            // Sets both logical and keyboard focus on the box.
            Keyboard.Focus(BarcodeInputBox);
        }), DispatcherPriority.Input);
    }

    private void BarcodeInputBox_LostFocus(object sender, RoutedEventArgs e)
    {
    }

    private void BarcodeInputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter submits the box; the event is then marked handled so Enter goes no further.
        if (e.Key != Key.Enter) return;
        AddClick(sender, e);
        e.Handled = true;
    }

    private void AddClick(object sender, RoutedEventArgs e)
    {
        // An empty or whitespace-only box does nothing.
        var raw = BarcodeInputBox.Text.Trim();
        if (raw.Length == 0) return;
        try
        {
            // A '*' in the raw text means the quantity was typed or captured by ScaleCaptureClick
            // (for example "0.850*"), so the weight prompt below is skipped.
            var (quantity, barcode) = SaleService.ParseScannerInput(raw);
            var weightTyped = raw.Contains('*');
            var resolved = Pdv.ResolveItem(barcode, quantity);  // descobre se e de peso para perguntar/ler a balança
            // The weight is asked for only when the item is weighed, its barcode carried no scale
            // details and no '*' quantity was given. The scale is tried first, then a manual
            // dialog; cancelling or entering an invalid value returns without adding anything.
            if (resolved.IsWeighed && resolved.ScaleDetails == null && !weightTyped)
            {
                var reading = ReadScale();
                if (reading.Success && reading.WeightKg > 0) quantity = reading.WeightKg;
                else
                {
                    var weight = new InputDialog("Peso do produto", resolved.Description + "\nDigite o peso em kg (ex.: 0,850):", "");
                    if (weight.ShowDialog() != true || !Ui.TryQuantity(weight.InputText, out quantity)) { KeepFocus(); return; }
                }
            }
            // The line is added with the final quantity. The detail reads like "0,850 kg x R$
            // 10,00", plus the scale details when the barcode carried them.
            var line = Pdv.AddItem(sale, barcode, quantity);
            LastItemNameText.Text = line.Description;
            LastItemDetailText.Text = $"{line.Quantity.ToString(line.IsWeighed || line.Quantity != decimal.Truncate(line.Quantity) ? "N3" : "N0", Ui.Br)} {line.Unit} x {Ui.Money(line.UnitPriceCents)}" + (resolved.ScaleDetails != null ? "  |  " + resolved.ScaleDetails : "");
            LastItemPriceText.Text = Ui.Money(line.TotalCents);
            Feedback($"Item {line.Sequence} registrado: {line.Description}.");
            BarcodeInputBox.Clear();
            RefreshView();
            // Runs after RefreshView so the customer display shows the updated total; its errors
            // are ignored. Any earlier exception shows as a warning, and the text is selected so
            // the next scan replaces it.
            try { Peripherals.UpdateCustomerDisplay(line.Description, LastItemDetailText.Text, TotalPayableText.Text); } catch { }
        }
        catch (Exception ex) { Feedback("ATENÇÃO: " + App.Friendly(ex), true); BarcodeInputBox.SelectAll(); }
        finally { KeepFocus(); }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // F10 is the menu key, so WPF reports it as Key.System with the key in SystemKey.
        switch (e.Key == Key.System && e.SystemKey == Key.F10 ? Key.F10 : e.Key)
        {
            // Mapped keys are marked handled at the end; unmapped keys return first so they still
            // reach the barcode box.
            case Key.F2: SearchClick(sender, e); break;
            case Key.F3: ChangeQtyClick(sender, e); break;
            case Key.F4: DiscountClick(sender, e); break;
            case Key.F5: CustomerClick(sender, e); break;
            case Key.F6: SuspendResumeClick(sender, e); break;
            case Key.F7: CancelItemClick(sender, e); break;
            case Key.F8: PaymentClick(sender, e); break;
            case Key.F9: CancelSaleClick(sender, e); break;
            case Key.F10: PriceCheckClick(sender, e); break;
            case Key.F11: ScaleCaptureClick(sender, e); break;
            case Key.Escape:
                // Escape first clears typed text and closes the window only when the box is empty;
                // closing goes through OnClosing.
                if (BarcodeInputBox.Text.Length > 0) { BarcodeInputBox.Clear(); KeepFocus(); }
                else Close();
                break;
            default: return;
        }
        e.Handled = true;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // No prompt while payment is finishing, when the sale has no active items, or when it is
        // not OPEN.
        if (finishing || sale.ActiveItemCount == 0 || sale.Status != SaleStatus.OPEN) return;
        // Yes suspends the sale and lets the window close; No cancels the close.
        var choice = MessageBox.Show("Há uma venda em andamento.\n\nSim = suspender a venda (retoma depois com F6)\nNão = continuar vendendo", "Sair do caixa", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (choice == MessageBoxResult.Yes) Pdv.Suspend(sale, customer, consumerDoc);
        else e.Cancel = true;
    }

    // --- Autorizacao de supervisor ---

    private string? Authorize(string operation, string permission)
    {
        if (Pdv.Can(permission)) return "";  // autorizado localmente, sem token
        // Returns "" when the operator holds the permission, the supervisor token on approval, or
        // null when refused. Most callers only test for null; DiscountClick also tells "" apart
        // from a token.
        var dialog = new SupervisorDialog(operation, permission);
        return dialog.ShowDialog() == true ? dialog.Token : null;
    }

    private void SearchClick(object sender, RoutedEventArgs e)
    {
        // The chosen code is fed through AddClick, so search results get the same weight prompt
        // and error handling as a scan.
        var dialog = new ProductSearchDialog();
        if (dialog.ShowDialog() == true && dialog.SelectedCode != null)
        {
            BarcodeInputBox.Text = dialog.SelectedCode;
            AddClick(sender, e);
        }
        KeepFocus();
    }

    private void ChangeQtyClick(object sender, RoutedEventArgs e)
    {
        var selected = ItemsGrid.SelectedItem as DisplayItem;
        // Targets the selected row when it is active, otherwise the last active line;
        // CancelItemClick uses the same rule.
        var target = selected is { IsCancelled: false } ? selected.Sequence : sale.Items.LastOrDefault(i => !i.IsCancelled)?.Sequence;
        if (target == null) { Feedback("Nenhum item para alterar.", true); KeepFocus(); return; }
        var line = sale.Items.First(i => i.Sequence == target);
        // Prefilled as "0.000" for weighed items and "0.###" otherwise, so 2 shows "2" and 1.5
        // shows "1,5".
        var dialog = new InputDialog("Alterar quantidade [F3]", $"Nova quantidade de {line.Description}:", line.Quantity.ToString(line.IsWeighed ? "0.000" : "0.###", Ui.Br));
        if (dialog.ShowDialog() == true)
        {
            try
            {
                if (!Ui.TryQuantity(dialog.InputText, out var qty)) throw new ArgumentException("Quantidade inválida.");
                // Only a decrease needs pos.cancel authorization; an equal or larger quantity goes
                // straight to Pdv.
                if (qty < line.Quantity && Authorize("diminuir a quantidade (cancelamento parcial)", "pos.cancel") == null) { Feedback("Alteração não autorizada.", true); KeepFocus(); return; }
                var updated = Pdv.ChangeQuantity(sale, target.Value, qty);
                Feedback($"Quantidade de {updated.Description} alterada para {updated.Quantity.ToString("0.###", Ui.Br)}.");
                RefreshView();
            }
            catch (Exception ex) { Feedback(App.Friendly(ex), true); }
        }
        KeepFocus();
    }

    private void DiscountClick(object sender, RoutedEventArgs e)
    {
        // A discount needs at least one active item and is authorized before the amount is asked
        // for.
        if (sale.ActiveItemCount == 0) { Feedback("Passe os itens antes de dar desconto.", true); KeepFocus(); return; }
        var auth = Authorize("dar desconto", "pos.discount");
        if (auth == null) { Feedback("Desconto não autorizado.", true); KeepFocus(); return; }
        // Uses totals after line discounts, so a percentage applies to what is left: 20000 cents
        // at 10% gives 2000 cents.
        var itemsTotal = sale.Items.Where(i => !i.IsCancelled).Sum(i => ErpPdv.LineGrossCents(i.Quantity, i.UnitPriceCents) - i.DiscountCents);
        var dialog = new InputDialog("Desconto na venda [F4]", $"Total dos itens: {Ui.Money(itemsTotal)}\nDigite o desconto em reais (ex.: 5,00) ou em % (ex.: 10%). Zero tira o desconto:", "");
        if (dialog.ShowDialog() == true)
        {
            try
            {
                var text = dialog.InputText.Trim();
                long discount;
                if (text.EndsWith('%'))
                {
                    // Rates of 100 or more are rejected.
                    if (!Ui.TryQuantity(text.TrimEnd('%'), out var rate) || rate >= 100) throw new ArgumentException("Percentual inválido.");
                    // Rounded away from zero, so 12345 cents at 10% (1234.5) becomes 1235.
                    discount = (long)decimal.Round(itemsTotal * rate / 100m, 0, MidpointRounding.AwayFromZero);
                }
                else if (!Ui.TryCents(text, out discount)) throw new ArgumentException("Valor inválido.");
                Pdv.SetGeneralDiscount(sale, discount);
                if (auth.Length > 0) discountAuthToken = auth;  // "" = autorizado definitivamente (caixa com a permissao)
                // Removing the discount also drops the token, so RecordSale gets no authorization
                // for a discount that no longer exists.
                if (discount == 0) discountAuthToken = null;
                Feedback(discount == 0 ? "Desconto retirado." : "Desconto de " + Ui.Money(discount) + " aplicado.");
                RefreshView();
            }
            catch (Exception ex) { Feedback(App.Friendly(ex), true); }
        }
        KeepFocus();
    }

    private void CustomerClick(object sender, RoutedEventArgs e)
    {
        // The dialog starts with the current values; on OK both are replaced, and either may come
        // back null.
        var dialog = new CustomerDialog(consumerDoc, customer);
        if (dialog.ShowDialog() == true)
        {
            customer = dialog.Customer;
            consumerDoc = dialog.ConsumerDoc;
            Feedback(customer != null ? "Cliente: " + customer.Display + "." : consumerDoc != null ? "CPF/CNPJ na nota: " + consumerDoc + "." : "Venda sem identificação do cliente.");
            RefreshView();
        }
        KeepFocus();
    }

    private void SuspendResumeClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // F6 has two uses: with active items it suspends the current sale, with an empty sale
            // it offers the suspended ones. A sale can only be resumed when the till is free.
            if (sale.ActiveItemCount > 0)
            {
                if (MessageBox.Show("Suspender esta venda (" + TotalPayableText.Text + ") para atender outro cliente?", "Suspender venda [F6]", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { KeepFocus(); return; }
                Pdv.Suspend(sale, customer, consumerDoc);
                StartNewSale();
                Feedback("Venda suspensa. Para retomar, deixe o caixa livre e use [F6].");
                return;
            }
            var suspended = Pdv.ListSuspended();
            if (suspended.Count == 0) { Feedback("Não há vendas suspensas."); KeepFocus(); return; }
            // The list is numbered from 1 and defaults to "1"; a non-numeric or out-of-range
            // choice is ignored without a message.
            var list = string.Join("\n", suspended.Select((s, i) => $"{i + 1}) {s.At} — {s.Items} itens — {Ui.Money(s.TotalCents)}{(s.Customer != null ? " — " + s.Customer : "")}"));
            var pick = new InputDialog("Retomar venda suspensa [F6]", list + "\n\nNúmero da venda:", "1");
            if (pick.ShowDialog() == true && int.TryParse(pick.InputText, out var n) && n >= 1 && n <= suspended.Count)
            {
                var (resumedSale, resumedCustomer, resumedDoc) = Pdv.Resume(suspended[n - 1].Id);
                // The customer and document are set before StartNewSale because the restored path
                // does not reset them; the token is cleared because no authorization is carried
                // over.
                customer = resumedCustomer;
                consumerDoc = resumedDoc;
                discountAuthToken = null;
                StartNewSale(resumedSale);
                Feedback($"Venda retomada com {resumedSale.ActiveItemCount} itens. Preços conferidos pelo cadastro atual.");
                // A resumed discount stays only if the operator holds pos.discount; otherwise it
                // is removed and the warning replaces the resume message.
                if (resumedSale.GeneralDiscountCents > 0 && !Pdv.Can("pos.discount"))
                {
                    Pdv.SetGeneralDiscount(sale, 0);
                    Feedback("Venda retomada. O desconto foi retirado: autorize de novo com [F4].", true);
                }
                RefreshView();
            }
        }
        catch (Exception ex) { Feedback(App.Friendly(ex), true); }
        KeepFocus();
    }

    private void CancelItemClick(object sender, RoutedEventArgs e)
    {
        var selected = ItemsGrid.SelectedItem as DisplayItem;
        var target = selected is { IsCancelled: false } ? selected.Sequence : sale.Items.LastOrDefault(i => !i.IsCancelled)?.Sequence;
        if (target == null) { Feedback("Nenhum item para cancelar.", true); KeepFocus(); return; }
        var line = sale.Items.First(i => i.Sequence == target);
        if (MessageBox.Show($"Cancelar o item {line.Sequence}: {line.Description} ({Ui.Money(line.TotalCents)})?", "Cancelar item [F7]", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { KeepFocus(); return; }
        // Confirmation comes before authorization, so no supervisor is called for an action the
        // operator declines.
        if (Authorize("cancelar item", "pos.cancel") == null) { Feedback("Cancelamento não autorizado.", true); KeepFocus(); return; }
        try
        {
            Pdv.CancelItem(sale, target.Value, "Cancelado no caixa");
            // After the cancellation the same general discount is applied again so Pdv checks it
            // against the smaller total; if Pdv rejects it, the discount is removed and the token
            // cleared.
            if (sale.ActiveItemCount > 0 && sale.GeneralDiscountCents > 0)
            {
                try { Pdv.SetGeneralDiscount(sale, sale.GeneralDiscountCents); }
                catch { Pdv.SetGeneralDiscount(sale, 0); discountAuthToken = null; }
            }
            Feedback($"Item {line.Sequence} ({line.Description}) cancelado.");
            RefreshView();
        }
        catch (Exception ex) { Feedback(App.Friendly(ex), true); }
        KeepFocus();
    }

    private void CancelSaleClick(object sender, RoutedEventArgs e)
    {
        // Cancelling just replaces the sale through StartNewSale; this handler makes no Pdv call
        // on the old sale.
        if (sale.ActiveItemCount == 0) { Feedback("A venda já está vazia."); KeepFocus(); return; }
        if (MessageBox.Show("Cancelar a venda inteira (" + TotalPayableText.Text + ")? Nada será registrado no Central Gestão.", "Cancelar venda [F9]", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) { KeepFocus(); return; }
        if (Authorize("cancelar a venda", "pos.cancel") == null) { Feedback("Cancelamento não autorizado.", true); KeepFocus(); return; }
        StartNewSale();
        Feedback("Venda cancelada. Caixa livre.");
    }

    private void PriceCheckClick(object sender, RoutedEventArgs e)
    {
        var dialog = new InputDialog("Consulta de preço [F10]", "Passe ou digite o código do produto:", "");
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
        {
            try
            {
                // Looks the item up with quantity 1 without touching the sale.
                var item = Pdv.ResolveItem(dialog.InputText.Trim(), 1);
                MessageBox.Show($"{item.Description}\n\nPreço: {Ui.Money(item.UnitPriceCents)} por {item.Unit}" + (item.ScaleDetails != null ? "\n" + item.ScaleDetails : ""), "Consulta de preço", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(App.Friendly(ex), "Consulta de preço", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        KeepFocus();
    }

    /// <summary>Reads the scale with the protocol the Peripherals window saved in its Model.</summary>
    private BridaLin.Core.Peripherals.ScaleReading ReadScale()
    {
        var scale = Peripherals.GetConfig(App.DeviceKey, BridaLin.Core.Peripherals.PeripheralType.SCALE);
        // If the model text does not parse, the protocol stays at the enum's default value; a null
        // scale config is passed on as it is.
        Enum.TryParse(scale?.Model, out BridaLin.Core.Peripherals.ScaleProtocol protocol);
        return Peripherals.ReadScaleWeight(scale, protocol);
    }

    private void ScaleCaptureClick(object sender, RoutedEventArgs e)
    {
        var reading = ReadScale();
        if (reading.Success && reading.WeightKg > 0)
        {
            // Written in invariant culture, for example "0.850*", with the caret at the end so the
            // next scan follows the '*' and AddClick skips the weight prompt.
            BarcodeInputBox.Text = reading.WeightKg.ToString("0.000", CultureInfo.InvariantCulture) + "*";
            BarcodeInputBox.CaretIndex = BarcodeInputBox.Text.Length;
            Feedback("Peso da balança: " + reading.WeightKg.ToString("N3", Ui.Br) + " kg. Passe ou digite o código do produto.");
        }
        else Feedback(reading.ErrorMessage ?? "A balança não respondeu. Coloque o produto no prato e tente de novo.", true);
        KeepFocus();
    }

    private (int Cols, bool Cut) PrinterLayout()
    {
        var printer = Peripherals.GetConfig(App.DeviceKey, BridaLin.Core.Peripherals.PeripheralType.PRINTER);
        // A configured width from 1 to 47 is used; anything else, including no printer, gives 48
        // columns. Cutting defaults to true.
        return (printer?.PaperWidthCols is { } cols && cols is > 0 and < 48 ? cols : 48, printer?.AutoCutPaper ?? true);
    }

    private string? Print(byte[] data, string description)
    {
        var printer = Peripherals.GetConfig(App.DeviceKey, BridaLin.Core.Peripherals.PeripheralType.PRINTER);
        // Null on success, otherwise the last print error; PaymentClick shows any non-null result
        // as a warning.
        return Peripherals.PrintRawBytes(printer, data, description) ? null : Peripherals.LastPrintError;
    }

    private bool DrawerByPrinter()
    {
        var printer = Peripherals.GetConfig(App.DeviceKey, BridaLin.Core.Peripherals.PeripheralType.PRINTER);
        // The drawer is opened by a printer command only when the printer is enabled and set to
        // open it for cash sales.
        return printer != null && printer.IsEnabled && printer.AutoOpenDrawerOnCash;
    }

    private async void PaymentClick(object sender, RoutedEventArgs e)
    {
        if (sale.ActiveItemCount == 0) { Feedback("Passe ao menos um item antes do pagamento.", true); KeepFocus(); return; }
        // Without an open cash session, payment is refused before the payment window opens.
        if (Pdv.CashSessionId == null) { Feedback("O caixa não está aberto. Volte ao menu e abra o caixa [F2].", true); return; }
        var total = ErpPdv.TotalCents(sale);
        var payment = new PaymentWindow(sale, total, customer) { Owner = this };
        // Nothing is recorded if the payment window is cancelled or returns no payments.
        if (payment.ShowDialog() != true || payment.Payments.Count == 0) { RefreshView(); KeepFocus(); return; }
        var payments = payment.Payments;
        var wantNfce = false;
        // NFC-e is considered only when available; AutoIssue skips the question, which otherwise
        // defaults to Yes.
        if (Pdv.NfceAvailable) wantNfce = Pdv.NfceConfig.AutoIssue || MessageBox.Show("Emitir NFC-e (cupom fiscal) desta venda?", "NFC-e", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes;
        // Items and discount are copied before recording so a rejected sale can be rebuilt from
        // them.
        var items = sale.Items.ToList();
        var discount = sale.GeneralDiscountCents;

        string localId;
        // RecordSale stores the sale under localId; if it throws, the sale stays on screen. An
        // empty token is passed as null.
        try { localId = Pdv.RecordSale(sale, payments, customer, consumerDoc, wantNfce, string.IsNullOrEmpty(discountAuthToken) ? null : discountAuthToken); }
        catch (Exception ex) { MessageBox.Show(App.Friendly(ex), "Pagamento", MessageBoxButton.OK, MessageBoxImage.Warning); KeepFocus(); return; }

        // From here on the window is disabled and the close prompt suppressed, so no second
        // payment or suspend can start while sending.
        finishing = true;
        IsEnabled = false;
        Feedback("Registrando a venda no Central Gestão...");
        try
        {
            var hasCash = payments.Any(p => p.Method == "DINHEIRO");
            string? printWarning;
            var (cols, cut) = PrinterLayout();
            // The printer opens the drawer only for sales with a cash payment; otherwise the
            // drawer is opened separately further down.
            var drawer = hasCash && DrawerByPrinter();

            ErpSaleOutcome outcome;
            // An ErpException counts as not sent and not rejected, so the sale stays queued; other
            // exception types are not caught here.
            try { outcome = await Pdv.SendSaleAsync(localId); }
            catch (ErpException ex) { outcome = new ErpSaleOutcome(localId, Sent: false, Rejected: false, null, null, ex.Message); }

            if (outcome.Rejected)
            {
                // A rejected sale is discarded and a new one is built with the same lines and
                // discount; StartNewSale keeps the customer and document, but the payments are not
                // carried over.
                Pdv.DiscardRejected(localId);
                var retry = Pdv.StartSale();
                foreach (var line in items) retry.Items.Add(line);
                if (discount > 0) Pdv.SetGeneralDiscount(retry, discount);
                MessageBox.Show("O Central Gestão NÃO registrou esta venda:\n\n" + outcome.Error + "\n\nA venda voltou para a tela. Corrija (por exemplo, retire o item sem estoque) e finalize de novo." + (payments.Any(p => p.Method == "PIX") ? "\n\nO PIX já recebido fica vinculado a uma nova cobrança: confira no Central Gestão antes de cobrar de novo." : ""), "Venda não registrada", MessageBoxButton.OK, MessageBoxImage.Error);
                StartNewSale(retry);
                return;
            }
            var queued = Pdv.QueuedSale(localId);
            // "change" is in reais, multiplied by 100 and cast to cents (3.5 becomes 350); an
            // empty receipt gives zero.
            var change = Ui.Money(queued.ReceiptJson.Length > 0 ? (long)(System.Text.Json.JsonDocument.Parse(queued.ReceiptJson).RootElement.GetProperty("change").GetDecimal() * 100) : 0);
            string message;
            // Three outcomes: sent with an NFC-e attempt, sent without one, or not sent and kept
            // in the queue.
            if (outcome.Sent)
            {
                message = $"Venda nº {outcome.SaleNumber} registrada no Central Gestão.";
                if (wantNfce)
                {
                    try
                    {
                        Feedback("Emitindo a NFC-e...");
                        var nfce = await Pdv.IssueNfceAsync(localId);
                        // An authorized or contingency NFC-e prints the fiscal receipt; any other
                        // result prints the sale receipt with a warning line.
                        if (nfce.IsAuthorized || nfce.IsContingency)
                        {
                            printWarning = Print(ErpReceipts.Nfce(nfce, cols, cut, drawer), $"NFC-e {nfce.Number}");
                            message += nfce.IsAuthorized ? $" NFC-e nº {nfce.Number} autorizada." : $" NFC-e nº {nfce.Number} em contingência (será transmitida pelo sistema).";
                        }
                        else
                        {
                            printWarning = Print(ErpReceipts.SaleReceipt(queued.ReceiptJson, outcome.SaleNumber?.ToString(), "NFC-E NAO AUTORIZADA - CONSULTE O CAIXA", cols, cut, drawer), "Cupom da venda");
                            message += " NFC-e NÃO autorizada: " + nfce.Message + ". Tente de novo em VENDAS [F3] no menu.";
                        }
                    }
                    catch (Exception ex)
                    {
                        printWarning = Print(ErpReceipts.SaleReceipt(queued.ReceiptJson, outcome.SaleNumber?.ToString(), "NFC-E PENDENTE", cols, cut, drawer), "Cupom da venda");
                        message += " A NFC-e não foi emitida agora: " + App.Friendly(ex) + " Emita em VENDAS [F3].";
                    }
                }
                else printWarning = Print(ErpReceipts.SaleReceipt(queued.ReceiptJson, outcome.SaleNumber?.ToString(), "Obrigado pela preferencia!", cols, cut, drawer), "Cupom da venda");
            }
            else
            {
                // Offline receipts carry no sale number.
                printWarning = Print(ErpReceipts.SaleReceipt(queued.ReceiptJson, null, "SEM INTERNET: VENDA GUARDADA" + (wantNfce ? " - NFC-E SERA EMITIDA AO RECONECTAR" : ""), cols, cut, drawer), "Cupom da venda");
                message = "Sem conexão com o Central Gestão: a venda ficou guardada neste computador e será enviada sozinha quando a internet voltar." + (wantNfce ? " A NFC-e será emitida nesse momento (reimpressão em VENDAS [F3])." : "");
            }

            // Opens the drawer separately only when cash was taken and the printer did not open
            // it; errors are ignored.
            if (hasCash && !drawer)
            {
                try { Peripherals.OpenCashDrawer(Peripherals.GetConfig(App.DeviceKey, BridaLin.Core.Peripherals.PeripheralType.CASH_DRAWER), Peripherals.GetConfig(App.DeviceKey, BridaLin.Core.Peripherals.PeripheralType.PRINTER)); } catch { }
            }
            try { Peripherals.UpdateCustomerDisplay("OBRIGADO PELA PREFERÊNCIA!", "TROCO: " + change, Ui.Money(queued.TotalCents), change); } catch { }
            StartNewSale();
            // The change is shown only when it is not zero, found by comparing formatted text. The
            // message is a warning when printing failed or the sale was not sent.
            Feedback(message + (change != Ui.Money(0) ? " TROCO: " + change + "." : "") + (printWarning != null ? " Impressão: " + printWarning : ""), printWarning != null || !outcome.Sent);
        }
        finally
        {
            // Runs on the rejection return too, re-enabling the window and the close prompt.
            finishing = false;
            IsEnabled = true;
            KeepFocus();
        }
    }
}
