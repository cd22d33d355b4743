/*
 * Exercises the peripheral service against the local database: configs saved per terminal and
 * type, an action log in peripheral_logs, a simulated scale, printing to a simulator and to a real
 * TCP socket, the cash drawer, the customer display and the ESC/POS receipt builders. A loopback
 * listener stands in for a network printer and reads until the service closes the connection, so
 * its bytes can be compared with what was sent. The second test feeds raw replies to the scale
 * parser for each protocol, and the third points a printer at a closed port to check how failures
 * are reported and logged.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BridaLin.Core.Peripherals;

namespace BridaLin.Core.Tests;

public class PeripheralTests
{
    static PeripheralConfigRecord Config(string id, string terminal, PeripheralType type, CommunicationPortType port, string portName)
        => new(id, terminal, type, "Dispositivo " + id, "EPSON", "TM-T20", port, portName);

    /// <summary>
    /// Latin-1 maps each byte to one char, so accented text and raw command bytes can both be
    /// searched as strings.
    /// </summary>
    static string Text(byte[] bytes) => Encoding.Latin1.GetString(bytes);

    [Fact]
    public async Task Peripherals_Configs_Log_Scale_Print_Drawer_Display_Receipts()
    {
        using var store = new TestStore();
        // The simulator devices belong to the database's own device key, while the network printer
        // uses TestStore.Terminal, so lookups by terminal keep them apart.
        var local = store.Database.Identity().DeviceKey;
        var service = new PeripheralService(store.Database);

        // Port 0 lets the system pick a free port, read back from LocalEndpoint below.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Accepts a single client and copies its stream until the sender closes, so the task
        // completes only after the print call has finished writing.
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var copy = new MemoryStream();
            await client.GetStream().CopyToAsync(copy);
            return copy.ToArray();
        });

        service.SaveConfig(Config("IMP-SIM", local, PeripheralType.PRINTER, CommunicationPortType.SIMULATOR, "SIM"));
        service.SaveConfig(Config("BAL-SIM", local, PeripheralType.SCALE, CommunicationPortType.SIMULATOR, "SIM"));
        // The with expression turns off AutoCutPaper, so the test receipt built from this config
        // must lack the cut command.
        service.SaveConfig(Config("IMP-REDE", TestStore.Terminal, PeripheralType.PRINTER, CommunicationPortType.TCP_ETHERNET,
            $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}") with { AutoCutPaper = false });
        // Only the two configs saved under the local key come back, in the order they were saved.
        Assert.Equal(["IMP-SIM", "BAL-SIM"], service.GetConfigsForTerminal(local).Select(c => c.Id));
        var network = service.GetConfig(TestStore.Terminal, PeripheralType.PRINTER)!;
        // BaudRate was never passed, so 9600 comes from the record's default.
        Assert.Equal((CommunicationPortType.TCP_ETHERNET, false, 9600), (network.PortType, network.AutoCutPaper, network.BaudRate));
        Assert.Null(service.GetConfig(TestStore.Terminal, PeripheralType.SCALE));

        service.LogAction(TestStore.Terminal, PeripheralType.BARCODE_SCANNER, "SCAN", true, "7891234567895");
        Assert.Equal(1L, store.Scalar("SELECT COUNT(*) FROM peripheral_logs WHERE action='SCAN' AND terminal_id=$t", ("$t", TestStore.Terminal)));

        // The simulator scale reads 1.250 kg and stable here; a null config yields a failed
        // reading rather than an exception.
        var reading = service.ReadScaleWeight(service.GetConfig(local, PeripheralType.SCALE));
        Assert.Equal((true, 1.250m, true), (reading.Success, reading.WeightKg, reading.IsStable));
        Assert.False(service.ReadScaleWeight(null).Success);

        var test = EscPosPrinter.BuildHardwareTestReceipt(network);
        // A simulator printer succeeds without any I/O and logs PRINT_SIMULATED under its own
        // terminal.
        Assert.True(service.PrintRawBytes(service.GetConfig(local, PeripheralType.PRINTER), test, "TESTE"));
        Assert.Equal(1L, store.Scalar("SELECT COUNT(*) FROM peripheral_logs WHERE action='PRINT_SIMULATED' AND terminal_id=$t", ("$t", local)));
        // LastPrintError is passed as the assertion message, so a failed network print shows its
        // reason.
        Assert.True(service.PrintRawBytes(network, test, "TESTE DE IMPRESSÃO"), service.LastPrintError);
        // The bytes received on the socket must equal the receipt exactly; the ten second bound
        // keeps a hung connection from stalling the run.
        Assert.Equal(test, await received.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Null(service.LastPrintError);
        Assert.Contains("TESTE DE CARACTERES: A B C Ç Ã É Ó Ú", Text(test));
        Assert.DoesNotContain(Text(EscPosPrinter.CmdCutPaper), Text(test));

        // The drawer opens through an enabled printer; with no drawer config it is logged under the local terminal.
        Assert.True(service.OpenCashDrawer(null, service.GetConfig(local, PeripheralType.PRINTER)));
        // Opening the drawer through the simulated printer writes a second PRINT_SIMULATED row.
        Assert.Equal(2L, store.Scalar("SELECT COUNT(*) FROM peripheral_logs WHERE action='PRINT_SIMULATED'"));
        Assert.True(service.OpenCashDrawer(null, null));
        Assert.Equal(local, store.Scalar("SELECT terminal_id FROM peripheral_logs WHERE action='DRAWER_OPEN_SIMULATED'"));

        var seen = new List<CustomerDisplayState>();
        // The handler records every state change: one for the update and one for the clear, whose
        // first line is the welcome text.
        service.CustomerDisplayChanged += seen.Add;
        service.UpdateCustomerDisplay("ARROZ 1KG", "2 x R$ 4,50", "R$ 9,00");
        Assert.Equal(new CustomerDisplayState("ARROZ 1KG", "2 x R$ 4,50", "R$ 9,00", null), service.CurrentDisplayState);
        service.ClearCustomerDisplay();
        Assert.Equal(["ARROZ 1KG", "BEM-VINDO AO SUPERMERCADO"], seen.Select(s => s.Line1));

        var nonFiscal = Text(EscPosPrinter.BuildNonFiscalReceipt("Reimpressão", ["Venda VENDA-1", "Total R$ 19,00"]));
        // The title is upper-cased under a fixed heading, and a non-fiscal receipt carries no
        // drawer command.
        Assert.Contains("COMPROVANTE NÃO FISCAL\nREIMPRESSÃO\n", nonFiscal);
        Assert.Contains("Total R$ 19,00\n", nonFiscal);
        Assert.DoesNotContain(Text(EscPosPrinter.CmdOpenDrawer), nonFiscal);
        var movement = Text(EscPosPrinter.BuildCashMovementReceipt("Sangria", "Ana Operadora", 50m, "Excesso de caixa", TestStore.Terminal));
        // A cash movement receipt opens the drawer right after initialising the printer.
        Assert.StartsWith(Text([.. EscPosPrinter.CmdInit, .. EscPosPrinter.CmdOpenDrawer]), movement);
        Assert.Contains("COMPROVANTE DE SANGRIA", movement);
        Assert.Contains("MOTIVO:      Excesso de caixa", movement);
        var summary = Text(EscPosPrinter.BuildCashShiftSummaryReceipt("Fechamento", "Ana Operadora", TestStore.Terminal,
            new DateTime(2025, 3, 1, 8, 0, 0), new DateTime(2025, 3, 1, 18, 0, 0), 100m, 287.5m, 300m, -12.5m));
        // Dates print as dd/MM/yyyy HH:mm:ss, and the -12.5 difference prints with its sign before
        // R$; only "-R$ 12" is checked, not the cents.
        Assert.Contains("FECHAMENTO:    01/03/2025 18:00:00", summary);
        Assert.Contains("DIFERENÇA:      -R$ 12", summary);
    }

    [Fact]
    public void ScaleDriver_ParsesEachProtocolsReply()
    {
        static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
        // Filizola's enquiry is a single byte.
        Assert.Equal([(byte)0x05], ScaleDriver.GetEnquiryBytes(ScaleProtocol.FILIZOLA_P05));

        // Toledo wraps five digits between the two control bytes and reads them with three implied
        // decimals: 01500 gives 1.5 kg.
        var toledo = ScaleDriver.ParseResponse(Ascii("\u000201500\u0003"), ScaleProtocol.TOLEDO_P03);
        Assert.Equal((true, 1.5m, false), (toledo.Success, toledo.WeightKg, toledo.IsZero));
        Assert.Equal((false, false), (ScaleDriver.ParseResponse(Ascii("IIIII"), ScaleProtocol.TOLEDO_P03) is var i ? (i.Success, i.IsOverload) : default));
        Assert.True(ScaleDriver.ParseResponse(Ascii("SSSSS"), ScaleProtocol.TOLEDO_P03).IsOverload);
        Assert.True(ScaleDriver.ParseResponse(Ascii("\u000200000\u0003"), ScaleProtocol.ELGIN_DP).IsZero);
        // Only two digits between the markers is not a valid weight.
        Assert.False(ScaleDriver.ParseResponse(Ascii("\u000215\u0003"), ScaleProtocol.TOLEDO_P03).Success);

        // Filizola replies as text with a dotted weight; without the weight the parse fails.
        Assert.Equal(1.5m, ScaleDriver.ParseResponse(Ascii("ST GS 001.500 kg"), ScaleProtocol.FILIZOLA_P05).WeightKg);
        Assert.False(ScaleDriver.ParseResponse(Ascii("ST GS"), ScaleProtocol.FILIZOLA_P05).Success);
        // Urano takes a decimal comma and tolerates a leading space, a kg suffix and a line
        // ending; an empty reply fails.
        Assert.Equal(1.25m, ScaleDriver.ParseResponse(Ascii("1,250"), ScaleProtocol.URANO_POP).WeightKg);
        Assert.Equal(2.345m, ScaleDriver.ParseResponse(Ascii(" 2,345kg\r\n"), ScaleProtocol.URANO_POP).WeightKg);
        Assert.False(ScaleDriver.ParseResponse([], ScaleProtocol.URANO_POP).Success);
    }

    [Fact]
    public void PrintAndDrawer_Failures_AreReportedAndLogged()
    {
        using var store = new TestStore();
        var service = new PeripheralService(store.Database);
        // Binding and then stopping a listener leaves a port with nothing listening, so connecting
        // to it is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var printer = Config("IMP-REDE", TestStore.Terminal, PeripheralType.PRINTER, CommunicationPortType.TCP_ETHERNET, $"127.0.0.1:{port}");
        Assert.False(service.PrintRawBytes(printer, [0x1B, 0x40], "CUPOM"));
        Assert.NotNull(service.LastPrintError);
        // The failed network print sets LastPrintError and logs exactly one PRINT_ERROR.
        Assert.Equal(1L, store.Scalar("SELECT COUNT(*) FROM peripheral_logs WHERE action='PRINT_ERROR'"));
        // The drawer follows the printer's result when it goes through the printer.
        Assert.False(service.OpenCashDrawer(null, printer));
        // A disabled printer also returns false; across the drawer call and this one, only one
        // more PRINT_ERROR row appears.
        Assert.False(service.PrintRawBytes(printer with { IsEnabled = false }, [0x1B, 0x40], "CUPOM"));
        Assert.Equal(2L, store.Scalar("SELECT COUNT(*) FROM peripheral_logs WHERE action='PRINT_ERROR'"));
        // A drawer on a port type it cannot drive, with no printer, does not report success.
        Assert.False(service.OpenCashDrawer(Config("GAV-REDE", TestStore.Terminal, PeripheralType.CASH_DRAWER, CommunicationPortType.TCP_ETHERNET, $"127.0.0.1:{port}"), null));
        Assert.Equal(0L, store.Scalar("SELECT COUNT(*) FROM peripheral_logs WHERE action='DRAWER_OPEN_SUCCESS'"));
    }
}
