/*
 * Stores POS peripheral configurations per terminal in SQLite and drives the devices they
 * describe: a serial scale, printers on serial, TCP or the Windows spooler, a cash drawer, and an
 * in-memory customer display that notifies subscribers. SaveConfig, GetConfigsForTerminal and
 * LogAction each open their own connection, and SaveConfig and LogAction also start their own
 * transaction. Most device actions record a row in peripheral_logs. A SIMULATOR port type
 * short-circuits every device path without touching hardware. Hardware failures are caught, logged
 * and returned as a failed reading or false, with the printer's last message kept in
 * LastPrintError.
 */
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using BridaLin.Core.Storage;
using BridaLin.Core.Offline;

namespace BridaLin.Core.Peripherals;

/// <summary>Serviço de gerenciamento de periféricos POS (balança, gaveta, impressoras, visor).</summary>
public sealed class PeripheralService
{
    private readonly LocalDatabase _database;
    /// <summary>
    /// Static, so one value is shared by every service instance; it is returned as the weight
    /// whenever the scale config uses the SIMULATOR port type.
    /// </summary>
    public static decimal SimulatedScaleWeight { get; set; } = 1.250m;
    /// <summary>
    /// Raised synchronously, on the caller's thread, after each display update with the new state.
    /// </summary>
    public event Action<CustomerDisplayState>? CustomerDisplayChanged;
    /// <summary>
    /// Written only by PrintRawBytes: the failure message on error, null on success;
    /// OpenCashDrawer's printer path updates it too.
    /// </summary>
    public string? LastPrintError { get; private set; }
    /// <summary>
    /// Same welcome text that ClearCustomerDisplay restores, with total and change empty.
    /// </summary>
    private CustomerDisplayState _currentDisplayState = new("BEM-VINDO AO SUPERMERCADO", "CAIXA LIVRE", null, null);

    public PeripheralService(LocalDatabase database)
    {
        _database = database;
    }

    public CustomerDisplayState CurrentDisplayState => _currentDisplayState;

    /// <summary>
    /// Upserts by id; on conflict terminal_id, peripheral_type and created_at keep their
    /// first-saved values while every other column is replaced.
    /// </summary>
    public void SaveConfig(PeripheralConfigRecord config)
    {
        using var db = _database.Open();
        using var tx = db.BeginTransaction();

        Sql.Run(db, tx, """
            INSERT INTO peripheral_configs(
                id, terminal_id, peripheral_type, device_name, brand, model, port_type, port_name,
                baud_rate, data_bits, parity, stop_bits, paper_width_cols, auto_cut_paper,
                auto_open_drawer, is_enabled, created_at
            ) VALUES(
                $id, $term, $type, $dev, $brand, $model, $ptype, $pname,
                $baud, $dbits, $parity, $sbits, $width, $cut,
                $drawer, $enabled, $created
            )
            ON CONFLICT(id) DO UPDATE SET
                device_name = excluded.device_name,
                brand = excluded.brand,
                model = excluded.model,
                port_type = excluded.port_type,
                port_name = excluded.port_name,
                baud_rate = excluded.baud_rate,
                data_bits = excluded.data_bits,
                parity = excluded.parity,
                stop_bits = excluded.stop_bits,
                paper_width_cols = excluded.paper_width_cols,
                auto_cut_paper = excluded.auto_cut_paper,
                auto_open_drawer = excluded.auto_open_drawer,
                is_enabled = excluded.is_enabled;
            """,
            ("$id", config.Id),
            ("$term", config.TerminalId),
            ("$type", config.Type.ToString()),
            ("$dev", config.DeviceName),
            ("$brand", config.Brand),
            ("$model", config.Model),
            ("$ptype", config.PortType.ToString()),
            ("$pname", config.PortName),
            ("$baud", config.BaudRate),
            ("$dbits", config.DataBits),
            ("$parity", config.Parity),
            ("$sbits", config.StopBits),
            ("$width", config.PaperWidthCols),
            ("$cut", config.AutoCutPaper ? 1 : 0),
            ("$drawer", config.AutoOpenDrawerOnCash ? 1 : 0),
            ("$enabled", config.IsEnabled ? 1 : 0),
            ("$created", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

        // The log row shares the transaction, so if anything throws before Commit neither the
        // config nor its log is kept.
        LogActionInternal(db, tx, config.TerminalId, config.Type, "SAVE_CONFIG", true, $"Configuração de {config.Type} salva com sucesso.");
        tx.Commit();
    }

    /// <summary>
    /// Returns every config for the terminal, disabled ones included, ordered by the stored type
    /// name.
    /// </summary>
    public List<PeripheralConfigRecord> GetConfigsForTerminal(string terminalId)
    {
        using var db = _database.Open();
        // A plain read, so no transaction is passed.
        using var cmd = Sql.Cmd(db, null, """
            SELECT id, terminal_id, peripheral_type, device_name, brand, model, port_type, port_name,
                   baud_rate, data_bits, parity, stop_bits, paper_width_cols, auto_cut_paper,
                   auto_open_drawer, is_enabled
            FROM peripheral_configs
            WHERE terminal_id = $term
            ORDER BY peripheral_type;
            """, ("$term", terminalId));

        using var reader = cmd.ExecuteReader();
        var configs = new List<PeripheralConfigRecord>();
        while (reader.Read())
        {
            // Enum.Parse throws if a stored type or port name is not an enum member name; flags
            // are true only when stored as exactly 1.
            configs.Add(new PeripheralConfigRecord(
                reader.GetString(0),
                reader.GetString(1),
                Enum.Parse<PeripheralType>(reader.GetString(2)),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                Enum.Parse<CommunicationPortType>(reader.GetString(6)),
                reader.GetString(7),
                reader.GetInt32(8),
                reader.GetInt32(9),
                reader.GetString(10),
                reader.GetInt32(11),
                reader.GetInt32(12),
                reader.GetInt32(13) == 1,
                reader.GetInt32(14) == 1,
                reader.GetInt32(15) == 1));
        }
        return configs;
    }

    /// <summary>
    /// Only id is unique, so a terminal can hold several rows of one type; the query does not order
    /// rows within a type, so which duplicate is returned is not fixed.
    /// </summary>
    public PeripheralConfigRecord? GetConfig(string terminalId, PeripheralType type)
    {
        var configs = GetConfigsForTerminal(terminalId);
        return configs.FirstOrDefault(c => c.Type == type);
    }

    /// <summary>
    /// Runs inside the caller's transaction; each row gets a new GUID and a Unix-seconds timestamp,
    /// and a null details string is stored as empty.
    /// </summary>
    private static void LogActionInternal(SqliteConnection db, SqliteTransaction tx, string terminalId, PeripheralType type, string action, bool success, string details)
    {
        Sql.Run(db, tx, """
            INSERT INTO peripheral_logs(id, terminal_id, peripheral_type, action, success, details, created_at)
            VALUES($id, $term, $type, $act, $suc, $det, $created);
            """,
            ("$id", Guid.NewGuid().ToString()),
            ("$term", terminalId),
            ("$type", type.ToString()),
            ("$act", action),
            ("$suc", success ? 1 : 0),
            ("$det", details ?? ""),
            ("$created", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
    }

    /// <summary>
    /// Opens a connection and commits its own transaction per call, so every device log below is a
    /// separate database write.
    /// </summary>
    public void LogAction(string terminalId, PeripheralType type, string action, bool success, string details)
    {
        using var db = _database.Open();
        using var tx = db.BeginTransaction();
        LogActionInternal(db, tx, terminalId, type, action, success, details);
        tx.Commit();
    }

    /// <summary>Lê o peso de uma balança via serial COM usando o protocolo parametrizado.</summary>
    public ScaleReading ReadScaleWeight(PeripheralConfigRecord? config, ScaleProtocol protocol = ScaleProtocol.TOLEDO_P03)
    {
        // A missing or disabled scale yields a failed reading with a message and writes no log.
        if (config == null || !config.IsEnabled)
            return new ScaleReading(false, 0, false, false, false, "", "Nenhuma balança configurada neste caixa (menu Periféricos).");

        // The simulator path is not logged and reports success with the static weight.
        if (config.PortType == CommunicationPortType.SIMULATOR)
        {
            return new ScaleReading(
                true,
                SimulatedScaleWeight,
                true,
                false,
                SimulatedScaleWeight == 0m,
                $"SIMULATED:{SimulatedScaleWeight}kg",
                null);
        }

        try
        {
            if (config.PortType == CommunicationPortType.SERIAL_COM)
            {
                // Port name, baud rate, data bits, parity (by name) and stop bits come from the config.
                using var port = new SerialPort(config.PortName, config.BaudRate, Enum.Parse<Parity>(config.Parity, true), config.DataBits, (StopBits)config.StopBits);
                // With 1200 ms timeouts a silent scale raises TimeoutException, which the catch
                // below turns into a failed reading.
                port.ReadTimeout = 1200;
                port.WriteTimeout = 1200;
                port.Open();

                var enquiry = ScaleDriver.GetEnquiryBytes(protocol);
                port.Write(enquiry, 0, enquiry.Length);
                // The 80 ms pause gives the scale time to answer before the single read below.
                Thread.Sleep(80);

                var buffer = new byte[64];
                // Read returns whatever bytes are available at that moment, between one and 64,
                // and only that chunk is parsed.
                var read = port.Read(buffer, 0, buffer.Length);
                var data = buffer.Take(read).ToArray();

                var reading = ScaleDriver.ParseResponse(data, protocol);
                // The log's success flag follows the parsed reading, not merely the fact that
                // bytes arrived.
                LogAction(config.TerminalId, PeripheralType.SCALE, "READ_WEIGHT", reading.Success, $"Peso: {reading.WeightKg} kg");
                return reading;
            }

            // Every non-serial port type ends here with a failed reading and no log entry.
            return new ScaleReading(false, 0, false, false, false, "", $"Porta {config.PortType} não suportada para balança serial.");
        }
        catch (Exception ex)
        {
            // The exception message goes both to the log and into the returned error text.
            LogAction(config.TerminalId, PeripheralType.SCALE, "READ_WEIGHT_ERROR", false, ex.Message);
            return new ScaleReading(false, 0, false, false, false, "", $"[TESTE FÍSICO NECESSÁRIO] Falha ao comunicar com a balança: {ex.Message}");
        }
    }

    /// <summary>Imprime bytes RAW em impressora configurada (Simulador, Rede, USB ou Spooler do Windows).</summary>
    public bool PrintRawBytes(PeripheralConfigRecord? config, byte[] data, string documentDescription)
    {
        // No log is written here; only LastPrintError explains the failure.
        if (config == null || !config.IsEnabled)
        {
            LastPrintError = "Nenhuma impressora configurada neste caixa (menu Periféricos).";
            return false;
        }

        if (config.PortType == CommunicationPortType.SIMULATOR)
        {
            // The simulator logs the description and byte count so test runs leave a trace.
            LogAction(config.TerminalId, PeripheralType.PRINTER, "PRINT_SIMULATED", true, $"[SIMULADOR] {documentDescription} ({data.Length} bytes).");
            LastPrintError = null;
            return true;
        }

        try
        {
            switch (config.PortType)
            {
                case CommunicationPortType.SERIAL_COM:
                    using (var port = new SerialPort(config.PortName, config.BaudRate, Enum.Parse<Parity>(config.Parity, true), config.DataBits, (StopBits)config.StopBits))
                    {
                        // The write gets a 3000 ms timeout; a stalled port throws and lands in the
                        // catch below.
                        port.WriteTimeout = 3000;
                        port.Open();
                        port.Write(data, 0, data.Length);
                    }
                    break;

                case CommunicationPortType.TCP_ETHERNET:
                    // PortName is read as host:port; "prn:9101" connects to prn on 9101, while
                    // "prn" or "prn:x" falls back to 9100.
                    var parts = config.PortName.Split(':');
                    var ip = parts[0];
                    var portNum = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 9100;
                    using (var client = new TcpClient())
                    {
                        // Waiting on the connect task bounds the attempt to three seconds; a
                        // refused connection surfaces as an exception from Wait and is caught
                        // below.
                        if (!client.ConnectAsync(ip, portNum).Wait(TimeSpan.FromSeconds(3)))
                            throw new TimeoutException($"Timeout ao conectar à impressora de rede em {ip}:{portNum}");
                        using var stream = client.GetStream();
                        stream.Write(data, 0, data.Length);
                    }
                    break;

                // Both port types treat PortName as the Windows printer name and send the bytes
                // through the spooler.
                case CommunicationPortType.USB:
                case CommunicationPortType.WINDOWS_SPOOLER:
                    // Envia os bytes RAW pela fila do Windows (funciona com qualquer impressora
                    // térmica instalada no Windows).
                    RawPrinter.Send(config.PortName, data, documentDescription);
                    break;
            }
            // Success clears any earlier error message.
            LogAction(config.TerminalId, PeripheralType.PRINTER, "PRINT_SUCCESS", true, $"{documentDescription} impresso na porta {config.PortName}.");
            LastPrintError = null;
            return true;
        }
        catch (Exception ex)
        {
            // The failure is logged and its message kept for the caller to show.
            LogAction(config.TerminalId, PeripheralType.PRINTER, "PRINT_ERROR", false, $"Falha de impressão: {ex.Message}");
            LastPrintError = ex.Message;
            return false;
        }
    }

    /// <summary>Aciona abertura da gaveta via DTR/RI da serial, ou pelo comando ESC/POS da impressora.</summary>
    public bool OpenCashDrawer(PeripheralConfigRecord? drawerConfig, PeripheralConfigRecord? printerConfig)
    {
        // An enabled printer config takes priority and the drawer config is then ignored; the kick
        // bytes go through PrintRawBytes, so a simulator printer counts as success and
        // LastPrintError reflects the outcome.
        if (printerConfig != null && printerConfig.IsEnabled)
        {
            var kickBytes = EscPosPrinter.GetDrawerKickBytes();
            return PrintRawBytes(printerConfig, kickBytes, "ABERTURA DE GAVETA (VIA IMPRESSORA)");
        }

        // A missing, disabled or simulator drawer reports success without touching hardware.
        // With no drawer config it is logged under the local terminal (the identity's DeviceKey).
        if (drawerConfig == null || !drawerConfig.IsEnabled || drawerConfig.PortType == CommunicationPortType.SIMULATOR)
        {
            LogAction(drawerConfig?.TerminalId ?? _database.Identity().DeviceKey, PeripheralType.CASH_DRAWER, "DRAWER_OPEN_SIMULATED", true, "[SIMULADOR] Gaveta acionada.");
            return true;
        }

        try
        {
            if (drawerConfig.PortType == CommunicationPortType.SERIAL_COM)
            {
                // Only port name and baud rate are used; the other serial settings from the config
                // are ignored.
                using var port = new SerialPort(drawerConfig.PortName, drawerConfig.BaudRate);
                port.Open();
                // Raising DTR for 100 ms and then dropping it produces the pulse that fires the
                // drawer.
                port.DtrEnable = true;
                Thread.Sleep(100);
                port.DtrEnable = false;
            }
            else
            {
                // Only a serial drawer is pulsed here; any other port type reaches no device.
                throw new NotSupportedException($"Porta {drawerConfig.PortType} não suportada para gaveta.");
            }

            LogAction(drawerConfig.TerminalId, PeripheralType.CASH_DRAWER, "DRAWER_OPEN_SUCCESS", true, "Gaveta acionada via serial.");
            return true;
        }
        catch (Exception ex)
        {
            // This path does not touch LastPrintError; the caller learns of the failure only
            // through the false return and the log.
            LogAction(drawerConfig.TerminalId, PeripheralType.CASH_DRAWER, "DRAWER_OPEN_ERROR", false, $"[TESTE FÍSICO NECESSÁRIO] {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The whole state is replaced, never merged, so omitted total or change become null; no
    /// hardware is written here.
    /// </summary>
    public void UpdateCustomerDisplay(string line1, string line2, string? total = null, string? change = null)
    {
        _currentDisplayState = new CustomerDisplayState(line1, line2, total, change);
        CustomerDisplayChanged?.Invoke(_currentDisplayState);
    }

    public void ClearCustomerDisplay()
    {
        // Resets to the idle welcome text with total and change cleared, raising the change event
        // like any update.
        UpdateCustomerDisplay("BEM-VINDO AO SUPERMERCADO", "CAIXA LIVRE");
    }
}
