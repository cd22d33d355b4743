/*
 * Builds and runs a modal dialog that collects either a document number for the receipt or a
 * registered customer picked from a search. The search button fills the list through App.Pdv, and
 * confirm validates the typed digits and publishes ConsumerDoc and Customer. The caller reads
 * those two properties only after ShowDialog returns true. Clear also returns true but sets both
 * results to null, while cancel returns false and leaves them untouched.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BridaLin.Core.Erp;

namespace BridaLin.Desktop;

/// <summary>Identificação do cliente no diálogo do caixa: CPF/CNPJ para a nota (digitado ou recebido de
/// um resultado) ou um cliente cadastrado buscado no ERP (obrigatório no crediário).</summary>
internal sealed class CustomerDialog
{
    private readonly Window window;

    /// <summary>Resultado: null = nada preenchido (CPF OPCIONAL no cupom).</summary>
    public string? ConsumerDoc { get; private set; }
    public ErpCustomer? Customer { get; private set; }

    public CustomerDialog(string? currentDoc, ErpCustomer? currentCustomer)
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Label("CPF OU CNPJ NA NOTA", null, 12, bold: true));
        var doc = Ui.Box(currentDoc ?? "", 16);
        panel.Children.Add(doc);
        panel.Children.Add(Ui.Label("OU CLIENTE CADASTRADO (nome, CPF/CNPJ ou telefone) — obrigatório no crediário e no vale", null, 12, bold: true));
        var query = Ui.Box(currentCustomer?.Name ?? "", 16);
        panel.Children.Add(query);
        var list = new ListBox { Height = 200, FontSize = 14, DisplayMemberPath = "Display" };
        panel.Children.Add(list);
        var status = Ui.Label("", Ui.Red, 13);
        panel.Children.Add(status);
        window = Ui.Frame("Cliente / CPF na nota [F5]", 560, panel);

        var searchBtn = Ui.Button("BUSCAR CLIENTE", Ui.Gray, async (_, _) =>
        {
            status.Text = "Buscando no Central Gestão...";
            try
            {
                // Replaces the list contents with the search results. Selecting the first hit lets
                // confirm pick it up without an extra click.
                list.ItemsSource = await App.Pdv.SearchCustomersAsync(query.Text);
                status.Text = list.Items.Count == 0 ? "Nenhum cliente encontrado." : "";
                if (list.Items.Count > 0) list.SelectedIndex = 0;
            }
            catch (Exception ex) { status.Text = App.Friendly(ex); }
        });
        var okBtn = Ui.Button("CONFIRMAR", Ui.Green, (_, _) =>
        {
            // Keeps only the digits, so "123.456.789-09" becomes 11 digits and passes. An empty
            // box gives length 0, which is allowed because the document is optional.
            var digits = new string(doc.Text.Where(char.IsDigit).ToArray());
            if (digits.Length is not (0 or 11 or 14)) { status.Text = "CPF tem 11 números e CNPJ tem 14."; return; }
            Customer = list.SelectedItem as ErpCustomer;
            // When no document was typed, the selected customer's document (digits only) goes on
            // the receipt. A typed document always takes precedence over the customer's.
            if (digits.Length == 0 && Customer?.Document is { } d) digits = new string(d.Where(char.IsDigit).ToArray());
            ConsumerDoc = digits.Length == 0 ? null : digits;
            window.DialogResult = true;
        });
        var clearBtn = Ui.Button("LIMPAR", Ui.Gray, (_, _) => { ConsumerDoc = null; Customer = null; window.DialogResult = true; });
        var cancelBtn = Ui.Button("VOLTAR", Ui.Gray, (_, _) => window.DialogResult = false);
        cancelBtn.IsCancel = true;
        panel.Children.Add(Ui.Buttons(searchBtn, okBtn, clearBtn, cancelBtn));
        // Seeds the list with the previously chosen customer, so confirming again keeps it without
        // a new search.
        if (currentCustomer != null) { list.ItemsSource = new[] { currentCustomer }; list.SelectedIndex = 0; }
        window.Loaded += (_, _) => doc.Focus();
    }

    public bool? ShowDialog() => window.ShowDialog();
}
