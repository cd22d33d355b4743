/*
 * Tests for the local database, identity, vault, access rules and offline sale recording. Migrate
 * must be repeatable and must keep the device identity across reopenings, and the backup it allows
 * must pass verification. AccessService results are checked against terminal policies and user
 * permissions set up by TestStore. OfflineStore is checked for PIN refusal, idempotent replay and
 * the rows a sale writes.
 */
using BridaLin.Core.Access;
using BridaLin.Core.Offline;
using BridaLin.Core.Peripherals;
using BridaLin.Core.Storage;

namespace BridaLin.Core.Tests;

public class FoundationTests
{
    [Fact]
    public void Migrate_IsIdempotent_KeepsIdentity_AndBacksUp()
    {
        using var store = new TestStore();
        var identity = store.Database.Identity();
        Assert.True(Guid.TryParse(identity.DeviceKey, out _));
        var versions = store.Scalar("SELECT group_concat(version) FROM schema_migrations");
        // Thirteen migrations are applied in order, each recorded once.
        Assert.Equal("1,2,3,4,5,6,7,8,9,10,11,12,13", versions);

        // Migrating again, and again through a second LocalDatabase on the same file, must not add
        // versions or replace the identity.
        store.Database.Migrate();
        var reopened = new LocalDatabase(Path.Combine(store.Folder, "central.db"));
        reopened.Migrate();
        Assert.Equal(identity, reopened.Identity());
        Assert.Equal(versions, store.Scalar("SELECT group_concat(version) FROM schema_migrations"));

        // The desktop saves its peripherals under the identity's terminal.
        var peripherals = new PeripheralService(reopened);
        // The config is keyed by the identity's device key, so the lookup below finds it by that
        // key.
        peripherals.SaveConfig(new PeripheralConfigRecord("CFG-1", identity.DeviceKey, PeripheralType.PRINTER,
            "Impressora", "EPSON", "TM-T20", CommunicationPortType.SIMULATOR, "SIM"));
        Assert.Single(peripherals.GetConfigsForTerminal(identity.DeviceKey));

        var backup = Path.Combine(store.Folder, "copia", "backup.db");
        DatabaseRecovery.Backup(reopened, backup);
        // The copy is written into a subfolder that does not exist yet, then checked.
        DatabaseRecovery.Verify(backup);
    }

    [Fact]
    public void Identity_OnUnmigratedFile_AsksForMigrate()
    {
        using var store = new TestStore();
        var fresh = new LocalDatabase(Path.Combine(store.Folder, "nova.db"));
        // A file that was never migrated has no identity, and the error text tells the user to run
        // Migrate.
        Assert.Equal("Banco local sem identidade: execute Migrate.", Assert.Throws<InvalidOperationException>(fresh.Identity).Message);
    }

    [Fact]
    public void WindowsVault_RoundTrips_AndRefusesForeignText()
    {
        var vault = new WindowsVault();
        var secret = vault.Protect("PIN 1234 é secreto");
        Assert.NotEqual("PIN 1234 é secreto", secret);
        Assert.Equal("PIN 1234 é secreto", vault.Unprotect(secret));
        // Well-formed base64 that the vault did not produce is refused, as is text that is not
        // base64.
        Assert.ThrowsAny<Exception>(() => vault.Unprotect(Convert.ToBase64String(new byte[64])));
        Assert.ThrowsAny<Exception>(() => vault.Unprotect("não é base64"));
    }

    [Fact]
    public void EvaluateAction_FollowsPermissionsAndPolicies()
    {
        // The policies cap discounts at 10 % and let sangria pass without a supervisor. The user
        // may do sangria but may not close a shift.
        using var store = new TestStore(new TerminalPolicies(MaxDiscountPercent: 10m, RequireSupervisorForSangria: false),
            new UserPermissions(CanSangria: true, CanCloseShift: false));
        var access = new AccessService(store.Database);
        var session = store.Session();
        Assert.Equal("Ana Operadora", session.UserName);

        // The first flag follows the permission. The second turns true when the permission is
        // missing or a policy limit is exceeded.
        Assert.Equal((true, false), access.EvaluateAction(TestStore.Terminal, session, "sangria"));
        Assert.Equal((false, true), access.EvaluateAction(TestStore.Terminal, session, "close_shift"));
        Assert.Equal((false, true), access.EvaluateAction(TestStore.Terminal, session, "cancel_sale"));
        // A discount equal to the 10 % cap passes alone, while 10.5 % asks for a supervisor.
        Assert.Equal((true, false), access.EvaluateAction(TestStore.Terminal, session, "discount", 10m));
        Assert.Equal((true, true), access.EvaluateAction(TestStore.Terminal, session, "discount", 10.5m));

        var supervisor = session with { Permissions = new UserPermissions(CanCancelItem: true) };
        // The terminal's policy still asks a supervisor to approve a cancellation.
        Assert.Equal((true, true), access.EvaluateAction(TestStore.Terminal, supervisor, "cancel_item"));

        // An unknown terminal id raises InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => access.GetTerminalInfo("PDV-XX"));
        Assert.Null(access.GetActiveSession(store.Database.Identity().DeviceKey));
    }

    [Fact]
    public void RecordSale_ChecksPin_IsIdempotent_AndWritesRows()
    {
        using var store = new TestStore();
        var offline = new OfflineStore(store.Database, store.Vault);
        var request = new SaleRequest("VENDA-1", TestStore.Terminal, "TURNO-1", TestStore.Operator, "PAG-1", "cash",
            [new SaleLine("P1", 2, 450), new SaleLine("P2", 1, 1000)]);

        // A wrong PIN throws before anything is written.
        Assert.Throws<UnauthorizedAccessException>(() => offline.RecordSale(request, "0000"));
        Assert.Equal(0L, store.Scalar("SELECT COUNT(*) FROM sales"));

        // The third field is false on the first record and true on the replay, and the total stays
        // 1 900.
        Assert.Equal(new SaleResult("VENDA-1", 1900, false), offline.RecordSale(request, TestStore.OperatorPin));
        Assert.Equal(new SaleResult("VENDA-1", 1900, true), offline.RecordSale(request, TestStore.OperatorPin));

        Assert.Equal(1900L, store.Scalar("SELECT total_cents FROM sales WHERE id='VENDA-1'"));
        // Lines are numbered from 0 in request order.
        Assert.Equal("0:P1,1:P2", store.Scalar("SELECT group_concat(line || ':' || product_id) FROM (SELECT * FROM sale_items ORDER BY line)"));
        Assert.Equal(1900L, store.Scalar("SELECT amount_cents FROM payments WHERE id='PAG-1' AND method='cash'"));
        Assert.Equal(1L, store.Scalar("SELECT COUNT(*) FROM sync_events WHERE sale_id='VENDA-1' AND kind='sale_created' AND state='PENDENTE'"));
        // The payload is stored protected, and its hash is taken over the unprotected text.
        var payload = store.Vault.Unprotect((string)store.Scalar("SELECT protected_payload FROM sync_events")!);
        Assert.Equal(OfflineStore.Hash(payload), store.Scalar("SELECT payload_hash FROM sync_events"));
        Assert.Contains("VENDA-1", payload);
    }
}
