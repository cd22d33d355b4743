/*
 * Lets an operator configure, test and persist one terminal's receipt printer and scale, fire the
 * cash drawer and open the customer display. Each button handler reads the current form values
 * into a fresh PeripheralConfigRecord, then either saves it through PeripheralService or uses it
 * for a one-off test without saving. After each save, print, weigh or drawer action, RefreshLogs
 * reloads the latest entries from the peripheral_logs table so the log box shows the outcome.
 * Stored settings are read back into the form only once, when the window finishes loading.
 */
using System.Windows;
using System.Windows.Controls;
using BridaLin.Core.Peripherals;
using BridaLin.Core.Storage;

namespace BridaLin.Desktop;

public partial class PeripheralsWindow : Window
{
    /// <summary>
    /// Used only by RefreshLogs for direct reads of the log table; configuration reads and writes
    /// go through the service.
    /// </summary>
    private readonly LocalDatabase _database;
    private readonly PeripheralService _peripheralService;
    private readonly string _terminalId;
    /// <summary>
    /// Kept so that repeated clicks reuse one customer display window instead of opening several.
    /// </summary>
    private CustomerDisplayWindow? _customerDisplayWindow;

    /// <summary>
    /// terminalId is part of every config Id built here, and it is the key for every config lookup,
    /// so all settings shown and saved belong to that one terminal.
    /// </summary>
    public PeripheralsWindow(LocalDatabase database, PeripheralService peripheralService, string terminalId = "TERM-LOCAL")
    {
        InitializeComponent();
        _database = database;
        _peripheralService = peripheralService;
        _terminalId = terminalId;

        // Filling the form waits for Loaded so the named controls from InitializeComponent exist
        // before any selection is set.
        Loaded += (_, _) =>
        {
            LoadConfigurations();
            RefreshLogs();
        };
    }

    /// <summary>
    /// Each device type is filled only when a stored config exists; when GetConfig returns null,
    /// the controls keep their XAML defaults.
    /// </summary>
    private void LoadConfigurations()
    {
        // Printer
        var printerConfig = _peripheralService.GetConfig(_terminalId, PeripheralType.PRINTER);
        if (printerConfig != null)
        {
            SelectComboItem(CmbPrinterBrand, printerConfig.Brand);
            SelectComboItem(CmbPrinterPortType, printerConfig.PortType.ToString());
            TxtPrinterPortName.Text = printerConfig.PortName;
            // Maps width to the column combo: 40 selects index 1, and any other stored width
            // selects index 0, which SavePrinterClick saves back as 48. For example, a stored 32
            // reloads as index 0 and would save as 48.
            CmbPrinterCols.SelectedIndex = printerConfig.PaperWidthCols == 40 ? 1 : 0;
            ChkAutoCut.IsChecked = printerConfig.AutoCutPaper;
            ChkAutoDrawer.IsChecked = printerConfig.AutoOpenDrawerOnCash;
        }

        // Scale
        var scaleConfig = _peripheralService.GetConfig(_terminalId, PeripheralType.SCALE);
        if (scaleConfig != null)
        {
            SelectComboItem(CmbScaleProtocol, scaleConfig.Model);
            SelectComboItem(CmbScalePortType, scaleConfig.PortType.ToString());
            TxtScalePortName.Text = scaleConfig.PortName;
        }
    }

    /// <summary>
    /// Matches item text without regard to case and stops at the first hit; if no item matches, the
    /// combo's current selection is left as it was.
    /// </summary>
    private static void SelectComboItem(ComboBox combo, string text)
    {
        foreach (var item in combo.Items.Cast<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), text, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                break;
            }
        }
    }

    private void SavePrinterClick(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the fallbacks EPSON and SIMULATOR stand in, so a save never
        // carries a null brand or port type.
        var brand = (CmbPrinterBrand.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "EPSON";
        var portTypeStr = (CmbPrinterPortType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "SIMULATOR";
        // Enum.Parse is case-sensitive and throws ArgumentException when the combo text is not an
        // exact CommunicationPortType name.
        var portType = Enum.Parse<CommunicationPortType>(portTypeStr);
        // Index 1 means 40 columns, and every other index, including -1 for no selection, means
        // 48.
        var cols = CmbPrinterCols.SelectedIndex == 1 ? 40 : 48;

        // The Id depends only on the terminal, so every printer save for this terminal carries the
        // same Id. Serial settings are fixed at 9600, 8, None and 1 whatever the form shows.
        var config = new PeripheralConfigRecord(
            Id: $"CFG-PRN-{_terminalId}",
            TerminalId: _terminalId,
            Type: PeripheralType.PRINTER,
            DeviceName: $"Impressora {brand}",
            Brand: brand,
            Model: brand,
            PortType: portType,
            PortName: TxtPrinterPortName.Text.Trim(),
            BaudRate: 9600,
            DataBits: 8,
            Parity: "None",
            StopBits: 1,
            PaperWidthCols: cols,
            AutoCutPaper: ChkAutoCut.IsChecked ?? false,
            AutoOpenDrawerOnCash: ChkAutoDrawer.IsChecked ?? false,
            IsEnabled: true
        );

        _peripheralService.SaveConfig(config);
        TxtStatus.Text = $"Configuração de Impressora salva com sucesso ({portType} - {config.PortName})!";
        RefreshLogs();
    }

    /// <summary>
    /// Builds the same record as SavePrinterClick from the form values as they are now, so unsaved
    /// edits can be tested without being stored.
    /// </summary>
    private void TestPrintClick(object sender, RoutedEventArgs e)
    {
        var brand = (CmbPrinterBrand.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "EPSON";
        var portTypeStr = (CmbPrinterPortType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "SIMULATOR";
        var portType = Enum.Parse<CommunicationPortType>(portTypeStr);
        var cols = CmbPrinterCols.SelectedIndex == 1 ? 40 : 48;

        var config = new PeripheralConfigRecord(
            Id: $"CFG-PRN-{_terminalId}",
            TerminalId: _terminalId,
            Type: PeripheralType.PRINTER,
            DeviceName: $"Impressora {brand}",
            Brand: brand,
            Model: brand,
            PortType: portType,
            PortName: TxtPrinterPortName.Text.Trim(),
            BaudRate: 9600,
            DataBits: 8,
            Parity: "None",
            StopBits: 1,
            PaperWidthCols: cols,
            AutoCutPaper: ChkAutoCut.IsChecked ?? false,
            AutoOpenDrawerOnCash: ChkAutoDrawer.IsChecked ?? false,
            IsEnabled: true
        );

        // The byte count from this buffer is shown on success. A false result from PrintRawBytes
        // is reported as a communication failure.
        var rawBytes = EscPosPrinter.BuildHardwareTestReceipt(config, cols);
        var success = _peripheralService.PrintRawBytes(config, rawBytes, "TESTE DE IMPRESSÃO");

        if (success)
        {
            TxtStatus.Text = $"Teste enviado com sucesso ({rawBytes.Length} bytes gerados)!";
        }
        else
        {
            TxtStatus.Text = "[TESTE FÍSICO NECESSÁRIO] Não foi possível comunicar com a porta especificada. Verifique o cabo e conexão.";
        }

        RefreshLogs();
    }

    /// <summary>
    /// The scale uses the printer-oriented fields too, with fixed values: 48 columns and both
    /// automatic options set to true.
    /// </summary>
    private void SaveScaleClick(object sender, RoutedEventArgs e)
    {
        var protocolName = (CmbScaleProtocol.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "TOLEDO_P03";
        var portTypeStr = (CmbScalePortType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "SIMULATOR";
        var portType = Enum.Parse<CommunicationPortType>(portTypeStr);

        var config = new PeripheralConfigRecord(
            Id: $"CFG-SCL-{_terminalId}",
            TerminalId: _terminalId,
            Type: PeripheralType.SCALE,
            DeviceName: $"Balança {protocolName}",
            Brand: protocolName.Split('_')[0],
            Model: protocolName,
            PortType: portType,
            PortName: TxtScalePortName.Text.Trim(),
            BaudRate: 9600,
            DataBits: 8,
            Parity: "None",
            StopBits: 1,
            PaperWidthCols: 48,
            AutoCutPaper: true,
            AutoOpenDrawerOnCash: true,
            IsEnabled: true
        );

        _peripheralService.SaveConfig(config);
        TxtStatus.Text = $"Configuração de Balança salva ({protocolName} na porta {config.PortName})!";
        RefreshLogs();
    }

    /// <summary>
    /// Unlike the save handler, this also parses the protocol name as a ScaleProtocol, so the combo
    /// text must exactly match one of its names.
    /// </summary>
    private void ReadScaleClick(object sender, RoutedEventArgs e)
    {
        var protocolName = (CmbScaleProtocol.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "TOLEDO_P03";
        var protocol = Enum.Parse<ScaleProtocol>(protocolName);

        var portTypeStr = (CmbScalePortType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "SIMULATOR";
        var portType = Enum.Parse<CommunicationPortType>(portTypeStr);

        // The comma becomes a dot before the invariant-culture parse, so "1,250" reads as 1.250
        // kg. Text that still fails to parse leaves the simulated weight unchanged. A real port
        // type skips this step entirely.
        if (portType == CommunicationPortType.SIMULATOR && decimal.TryParse(TxtSimulatedWeight.Text.Replace(',', '.').Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var simWeight))
        {
            // This is set on the type rather than on _peripheralService, so the value is shared by
            // every user of that property.
            PeripheralService.SimulatedScaleWeight = simWeight;
        }

        var config = new PeripheralConfigRecord(
            Id: $"CFG-SCL-{_terminalId}",
            TerminalId: _terminalId,
            Type: PeripheralType.SCALE,
            DeviceName: $"Balança {protocolName}",
            Brand: protocolName.Split('_')[0],
            Model: protocolName,
            PortType: portType,
            PortName: TxtScalePortName.Text.Trim(),
            BaudRate: 9600,
            DataBits: 8,
            Parity: "None",
            StopBits: 1,
            PaperWidthCols: 48,
            AutoCutPaper: true,
            AutoOpenDrawerOnCash: true,
            IsEnabled: true
        );

        // The displays are driven only by the returned reading: Success picks the weight or error
        // branch, and IsStable picks the label and colour.
        var reading = _peripheralService.ReadScaleWeight(config, protocol);

        if (reading.Success)
        {
            // N3 formats with three decimals in the current culture, e.g. 1.25 shows as 1.250 kg
            // in an en-US culture.
            TxtScaleWeightDisplay.Text = $"{reading.WeightKg:N3} kg";
            TxtScaleStatusDisplay.Text = reading.IsStable ? "PESO ESTÁVEL E CONFIRMADO" : "PESO EM MOVIMENTO / INSTÁVEL";
            TxtScaleStatusDisplay.Foreground = reading.IsStable ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.Orange;
            TxtStatus.Text = $"Balança lida: {reading.WeightKg:N3} kg";
        }
        else
        {
            TxtScaleWeightDisplay.Text = "ERRO";
            TxtScaleStatusDisplay.Text = reading.ErrorMessage ?? "Falha na leitura da balança.";
            TxtScaleStatusDisplay.Foreground = System.Windows.Media.Brushes.IndianRed;
            // When ErrorMessage is null, the status bar and the display label get different
            // fallback texts.
            TxtStatus.Text = reading.ErrorMessage ?? "Falha na balança.";
        }

        RefreshLogs();
    }

    /// <summary>
    /// Uses the stored configs rather than the form, so settings not yet saved do not affect the
    /// drawer test.
    /// </summary>
    private void TestDrawerClick(object sender, RoutedEventArgs e)
    {
        var printerConfig = _peripheralService.GetConfig(_terminalId, PeripheralType.PRINTER);
        var drawerConfig = _peripheralService.GetConfig(_terminalId, PeripheralType.CASH_DRAWER);

        // Either config may be null when none was saved; both are passed unchanged, and the result
        // only chooses the status message.
        var success = _peripheralService.OpenCashDrawer(drawerConfig, printerConfig);
        if (success)
        {
            TxtStatus.Text = "Pulso de abertura de gaveta enviado com sucesso!";
        }
        else
        {
            TxtStatus.Text = "[TESTE FÍSICO NECESSÁRIO] Falha ao enviar pulso para abertura da gaveta.";
        }

        RefreshLogs();
    }

    private void OpenCustomerDisplayClick(object sender, RoutedEventArgs e)
    {
        // IsLoaded is false once the window has been closed, so a closed display is replaced by a
        // new one, while an open one is only brought to the front.
        if (_customerDisplayWindow == null || !_customerDisplayWindow.IsLoaded)
        {
            _customerDisplayWindow = new CustomerDisplayWindow(_peripheralService);
            _customerDisplayWindow.Show();
        }
        else
        {
            _customerDisplayWindow.Activate();
        }

        TxtStatus.Text = "Monitor do Cliente aberto com sucesso.";
    }

    /// <summary>
    /// Any exception while opening, querying or reading is caught, and its message is shown in the
    /// log box instead.
    /// </summary>
    private void RefreshLogs()
    {
        try
        {
            using var connection = _database.Open();
            using var command = connection.CreateCommand();
            // Descending rowid puts the most recently inserted rows first, and only 15 are kept.
            command.CommandText =
                """
                SELECT peripheral_type, action, success, details, created_at
                FROM peripheral_logs
                ORDER BY rowid DESC LIMIT 15
                """;
            using var reader = command.ExecuteReader();
            var logs = new List<string>();
            while (reader.Read())
            {
                // created_at is read as Unix seconds and shown as local time of day.
                var time = DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(4)).ToLocalTime();
                // Only a stored 1 counts as OK; any other integer shows as ERRO.
                var success = reader.GetInt32(2) == 1 ? "OK" : "ERRO";
                logs.Add($"[{time:HH:mm:ss}] [{reader.GetString(0)}] {reader.GetString(1)} -> {success}: {reader.GetString(3)}");
            }
            // Lines are joined newest first, with a placeholder when the table is empty.
            TxtLogs.Text = logs.Count > 0 ? string.Join(Environment.NewLine, logs) : "Nenhum evento registrado ainda.";
        }
        catch (Exception ex)
        {
            TxtLogs.Text = "Falha ao carregar logs: " + ex.Message;
        }
    }

    /// <summary>
    /// Closing this window does not close a customer display opened from it.
    /// </summary>
    private void CloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
