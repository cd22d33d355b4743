/*
 * Starts the cashier app. It creates the data folder, opens and migrates the local database, and
 * reads the device key from it. It then builds the peripheral service and the ERP client, which
 * the windows reach through the static properties. If any of these steps throws, an error box is
 * shown and the app exits with code 1. Later unhandled UI-thread exceptions are appended to a log
 * under DataRoot and shown through Friendly instead of ending the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using BridaLin.Core.Erp;
using BridaLin.Core.Offline;
using BridaLin.Core.Peripherals;
using BridaLin.Core.Storage;

namespace BridaLin.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Resolved to a full path once, when the type is first used. BRIDALIN_DATA, if set, replaces
    /// the per-user local app data folder.
    /// </summary>
    public static string DataRoot { get; } = Path.GetFullPath(
        Environment.GetEnvironmentVariable("BRIDALIN_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaLinCaixa", "dados"));
    /// <summary>
    /// These static properties are set only in OnStartup, so they stay null or empty if startup
    /// fails.
    /// </summary>
    public static LocalDatabase? Database { get; private set; }
    public static ErpPdv? Pdv { get; private set; }
    public static PeripheralService? Peripherals { get; private set; }
    public static string DeviceKey { get; private set; } = "";

    protected override void OnStartup(StartupEventArgs e)
    {
        // Subscribed before the try block; exceptions inside it are caught locally, so this
        // handler covers the dispatcher exceptions raised afterwards.
        DispatcherUnhandledException += OnUnhandled;
        try
        {
            Directory.CreateDirectory(DataRoot);
            Database = new LocalDatabase(Path.Combine(DataRoot, "central.db"));
            Database.Migrate();
            // Windows use DeviceKey to look up this machine's peripheral configuration.
            DeviceKey = Database.Identity().DeviceKey;
            Peripherals = new PeripheralService(Database);
            Pdv = new ErpPdv(Database, new WindowsVault(), Environment.GetEnvironmentVariable("BRIDALIN_SERVER"));
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível abrir o banco local do PDV.\n\n" + ex.Message, "BridaLin Caixa", MessageBoxButton.OK, MessageBoxImage.Error);
            // Returning here skips base.OnStartup, so the Startup event is never raised for a
            // database that failed to open.
            Shutdown(1);
            return;
        }
        base.OnStartup(e);
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the app running after the warning.
        e.Handled = true;
        // A failed log write is swallowed so the warning box is still shown.
        try { File.AppendAllText(Path.Combine(DataRoot, "erros.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e.Exception}\n\n"); }
        catch { }
        MessageBox.Show(Friendly(e.Exception), "BridaLin Caixa", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Arms are checked in order. An AggregateException is unwrapped through its first inner
    /// exception, so an AggregateException wrapping a KeyNotFoundException shows only that inner
    /// message.
    /// </summary>
    public static string Friendly(Exception ex) => ex switch
    {
        ErpOfflineException => ex.Message + " Confira a internet.",
        ErpException or InvalidOperationException or ArgumentException or KeyNotFoundException => ex.Message,
        AggregateException aggregate when aggregate.InnerException is not null => Friendly(aggregate.InnerException),
        _ => "Ocorreu um erro inesperado: " + ex.Message
    };

    protected override void OnExit(ExitEventArgs e)
    {
        // Pdv is null when startup failed before the client was built.
        Pdv?.Dispose();
        base.OnExit(e);
    }
}
