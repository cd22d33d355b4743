/*
 * Collects the payments for one sale. The operator picks a method and an amount, each accepted
 * entry goes into lines, and the totals are recomputed after every change. When PIX is enabled, a
 * PIX entry first creates a charge through ErpPdv; a timer then asks for its status every three
 * seconds and adds the line, with the charge id, only once it is paid. The field pix holds the
 * single pending charge, and every handler checks it. Async handlers compare it with the charge
 * they started with, so a stale answer changes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BridaLin.Core.Erp;
using BridaLin.Core.Sales;

namespace BridaLin.Desktop;

/// <summary>
/// Pagamento da venda: o operador lança as formas e os valores até cobrir o total. Fecha com true só
/// quando ErpPdv.ValidatePayments aceita os pagamentos; gravar, enviar, imprimir e abrir a gaveta
/// ficam com o CheckoutWindow.
/// </summary>
public partial class PaymentWindow : Window
{
    private readonly CurrentSale sale;
    /// <summary>
    /// The amount to cover, in cents, fixed for the window's lifetime.
    /// </summary>
    private readonly long totalCents;
    private readonly ErpCustomer? customer;
    /// <summary>
    /// Accepted payments in the order entered. Payments exposes this same list to the caller after
    /// the dialog closes.
    /// </summary>
    private readonly List<ErpPayment> lines = [];
    /// <summary>
    /// Runs only while a charge is pending, and is stopped and restarted around each status
    /// request.
    /// </summary>
    private readonly DispatcherTimer pixTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// The PIX charge still waiting for payment, and the amount it asked for.
    /// </summary>
    private ErpPixCharge? pix;
    /// <summary>
    /// Kept apart from the charge so that the payment line uses the amount that was requested.
    /// </summary>
    private long pixCents;

    private ErpPdv Pdv => App.Pdv!;

    public IReadOnlyList<ErpPayment> Payments => lines;

    public PaymentWindow(CurrentSale sale, long totalCents, ErpCustomer? customer)
    {
        InitializeComponent();
        this.sale = sale;
        this.totalCents = totalCents;
        this.customer = customer;
        // The method list follows ErpPaymentMethods.ClosingOrder, and each item's Tag carries the
        // method code that AddClick reads back.
        foreach (var method in ErpPaymentMethods.ClosingOrder)
            MethodBox.Items.Add(new ComboBoxItem { Content = ErpPaymentMethods.Label(method), Tag = method });
        // Selecting the first item up front means AddClick always finds a selected item.
        MethodBox.SelectedIndex = 0;
        CustomerText.Text = "Cliente: " + (customer?.Name ?? "Consumidor final");
        pixTimer.Tick += PixTick;
        // The window is disabled only while a PIX charge is being created, so it cannot close then.
        Closing += (_, e) => e.Cancel = !IsEnabled;
        // A charge still unpaid when the window closes is cancelled; a failure here is ignored.
        Closed += async (_, _) =>
        {
            // Stopping the timer first keeps a tick from polling after the window is gone.
            pixTimer.Stop();
            if (pix is not { } charge) return;
            // pix is cleared before the await, so a tick already in flight sees a different value
            // and does not restart polling.
            pix = null;
            try { await Pdv.CancelPixAsync(charge.Id); } catch { }
        };
        Refresh();
        Say("Escolha a forma, confira o valor e [F2] adiciona, [F8] conclui.");
        Loaded += (_, _) => { AmountBox.Focus(); AmountBox.SelectAll(); };
    }

    private void Say(string text, bool warn = false)
    {
        StatusText.Text = text;
        StatusText.Foreground = warn ? Ui.Red : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x38, 0xBD, 0xF8));
    }

    private void Refresh()
    {
        // Example: a total of 5000 with lines of 2000 and 4000 gives paid 6000, remaining 0 and
        // change 1000. With only the 2000 line, the remaining 3000 cents is pre-filled as 30 with
        // two decimals.
        var paid = lines.Sum(p => p.AmountCents);
        TotalText.Text = Ui.Money(totalCents);
        PaidText.Text = Ui.Money(paid);
        RemainingText.Text = Ui.Money(Math.Max(0, totalCents - paid));
        ChangeText.Text = Ui.Money(Math.Max(0, paid - totalCents));
        LinesList.ItemsSource = lines.Select(p => $"{ErpPaymentMethods.Label(p.Method)}  {Ui.Money(p.AmountCents)}").ToList();
        // The amount is pre-filled with what remains to be paid.
        AmountBox.Text = (Math.Max(0, totalCents - paid) / 100m).ToString("N2", Ui.Br);
        AmountBox.SelectAll();
    }

    private async void AddClick(object? sender, RoutedEventArgs e)
    {
        if (pix is not null) { Say("Aguarde o pagamento do PIX ou desista dele [F3].", true); return; }
        var method = (string)((ComboBoxItem)MethodBox.SelectedItem).Tag;
        // Ui.TryCents must parse the text, and zero or negative amounts are refused. An amount
        // above what remains is accepted and shows up as change.
        if (!Ui.TryCents(AmountBox.Text, out var cents) || cents <= 0) { Say("Digite o valor.", true); AmountBox.Focus(); return; }
        // Non-PIX methods, and PIX when PixEnabled is false, go straight into the list without any
        // charge.
        if (method != ErpPaymentMethods.Pix || !Pdv.PixEnabled)
        {
            lines.Add(new ErpPayment(method, cents));
            Refresh();
            Say(ErpPaymentMethods.Label(method) + " de " + Ui.Money(cents) + " adicionado.");
            return;
        }
        // Disabling the window blocks further input and, through the Closing handler, also blocks
        // closing until the charge request ends.
        IsEnabled = false;
        try
        {
            Say("Gerando a cobrança PIX no Central Gestão...");
            // If CreatePixAsync throws, pix stays null and polling never starts.
            pix = await Pdv.CreatePixAsync(cents, sale.Id);
            pixCents = cents;
            pixTimer.Start();
            PixPanel.Visibility = Visibility.Visible;
            QrCodeBox.Text = pix.QrCode ?? "";
            QrImage.Source = null;
            if (!string.IsNullOrEmpty(pix.QrBase64))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad makes the bitmap decode during EndInit, so the MemoryStream is not read
                // again later.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(Convert.FromBase64String(pix.QrBase64));
                image.EndInit();
                QrImage.Source = image;
            }
            Say("PIX de " + Ui.Money(cents) + ": aguardando o pagamento do cliente...");
        }
        catch (Exception ex) { Say(App.Friendly(ex), true); }
        finally { IsEnabled = true; AmountBox.Focus(); }
    }

    /// <summary>
    /// Shared by the paid and final-status branches of PixTick and by CancelPixClick. It only
    /// resets local state and does not cancel the charge on the server.
    /// </summary>
    private void EndPix()
    {
        pixTimer.Stop();
        pix = null;
        PixPanel.Visibility = Visibility.Collapsed;
    }

    private async void PixTick(object? sender, EventArgs e)
    {
        // A tick that arrives after the charge has ended does nothing.
        if (pix is not { } charge) return;
        // Stopped while the status is asked, so two polls never overlap.
        pixTimer.Stop();
        try
        {
            var status = await Pdv.PixStatusAsync(charge.Id);
            // Given up or closed while the status was being asked.
            if (pix != charge) return;
            if (status.IsPaid)
            {
                EndPix();
                // The charge id travels with the PIX line, tying the payment to the charge that
                // was paid.
                lines.Add(new ErpPayment(ErpPaymentMethods.Pix, pixCents, charge.Id));
                Refresh();
                Say("PIX de " + Ui.Money(pixCents) + " recebido.");
                return;
            }
            // A final status other than paid drops the charge without adding a line, so the amount
            // must be covered another way.
            if (status.IsFinal) { EndPix(); Say("O PIX não foi pago (" + status.Status + "). Cobre de outra forma ou gere outro PIX.", true); return; }
        }
        catch (Exception ex) { Say(App.Friendly(ex), true); }
        // After an error or a still-pending answer, polling resumes, but only if the same charge
        // is still pending.
        if (pix == charge) pixTimer.Start();
    }

    private async void CancelPixClick(object? sender, RoutedEventArgs e)
    {
        // With no pending charge, F3 does nothing.
        if (pix is not { } charge) return;
        pixTimer.Stop();
        try
        {
            Say("Cancelando a cobrança PIX...");
            await Pdv.CancelPixAsync(charge.Id);
            // Ended here only if no other path replaced or ended the charge during the await.
            if (pix == charge) EndPix();
            Say("Cobrança PIX cancelada.");
        }
        catch (Exception ex)
        {
            Say(App.Friendly(ex), true);
            // A failed cancel keeps the charge and resumes polling, since the charge may still be
            // paid.
            if (pix == charge) pixTimer.Start();
        }
    }

    private void FinishClick(object? sender, RoutedEventArgs e)
    {
        // Finishing is blocked while a PIX charge is pending, so an unconfirmed PIX never reaches
        // ValidatePayments.
        if (pix is not null) { Say("Aguarde o pagamento do PIX ou desista dele [F3].", true); return; }
        // ValidatePayments signals rejection by throwing; its message is shown and the dialog
        // stays open.
        try { ErpPdv.ValidatePayments(totalCents, lines, customer); }
        catch (Exception ex) { Say(App.Friendly(ex), true); return; }
        // Setting DialogResult closes the dialog with true, after which the caller reads Payments.
        DialogResult = true;
    }

    private void AmountBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter in the amount box acts like F2.
        AddClick(sender, e);
        e.Handled = true;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F2: AddClick(sender, e); break;
            case Key.F3: CancelPixClick(sender, e); break;
            case Key.F8: FinishClick(sender, e); break;
            // Escape goes through Close, so the Closing and Closed handlers still apply.
            case Key.Escape: Close(); break;
            // Other keys return before Handled is set, so they keep their normal behaviour.
            default: return;
        }
        e.Handled = true;
    }

    private void BackClick(object? sender, RoutedEventArgs e) => Close();
}
