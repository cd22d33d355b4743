/*
 * Checks CatalogService against a catalog snapshot for the test company and branch. It covers
 * importing the snapshot, resolving unit and box barcodes, PLUs, product ids and scale labels to
 * priced items, and refusing items that can't be sold. CustomerTests reuses the shared Snapshot to
 * stock the till before a sale. The import also fills a prices table keyed by terminal, which two
 * tests read with SQL.
 */
using BridaLin.Core.Catalog;

namespace BridaLin.Core.Tests;

public class CatalogTests
{
    /// <summary>
    /// Company and branch of the TestStore terminal, used as the owner of every snapshot row.
    /// </summary>
    const string C = TestStore.Company, B = TestStore.Branch;

    /// <summary>The Central's catalog snapshot for the test branch (input: it has no local writer).</summary>
    internal static CatalogSnapshot Snapshot(string version = "2026.1") => new(C, B, version,
        [
            new("P1", C, B, "Arroz Tipo 1 5kg", "Arroz", "Mercearia", "UN", false, false, false, false, 40),
            new("P2", C, B, "Picanha Bovina", null, "Acougue", "KG", true, true, false, false, 8.5m),
            new("P3", C, B, "Refrigerante Cola 2L", null, "Bebidas", "UN", false, false, false, false, 100),
            new("P4", C, B, "Cerveja Recolhida", null, "Bebidas", "UN", false, false, true, false, 0),
            new("P5", C, B, "Leite Integral 1L", null, "Laticinios", "UN", false, false, false, false, 12),
        ],
        [
            new("7891000100100", "P1", C, B, "UN"),
            new("17891000100107", "P1", C, B, "CX", 12m),
            new("00123", "P2", C, B, "KG", IsPlu: true),
            new("7894900011517", "P3", C, B, "UN"),
            new("7890000000040", "P4", C, B, "UN"),
            new("7890000000057", "P5", C, B, "UN"),
        ],
        [
            new("PR1", "P1", C, B, "UN", 2500),
            new("PR1-ATACADO", "P1", C, B, "UN", 2300, MinQuantity: 12m),
            new("PR2", "P2", C, B, "KG", 4990),
            new("PR3", "P3", C, B, "UN", 899),
            new("PR4", "P4", C, B, "UN", 500),
            new("PR5", "P5", C, B, "UN", 600, ValidUntil: 1_000_000),
        ],
        new ScaleBarcodeConfig(C, B));

    [Fact]
    public void ImportsSnapshot_ResolvesEveryKindOfCode_AndRefusesWhatCannotBeSold()
    {
        using var store = new TestStore();
        var catalog = new CatalogService(store.Database);
        // Before the first import there is no sync state at all, so null stands for a branch that
        // never synced.
        Assert.Null(catalog.GetSyncState(C, B));
        catalog.SyncCatalogSnapshot(Snapshot());
        var state = catalog.GetSyncState(C, B)!.Value;
        Assert.Equal(("2026.1", 5), (state.Version, state.Count));
        // The import also writes one price per product for the terminal, and P3's base price of
        // 899 lands there.
        Assert.Equal(899L, store.Scalar("SELECT cents FROM prices WHERE product_id='P3' AND terminal_id=$t", ("$t", TestStore.Terminal)));

        // Spaces around the code are trimmed. 2 units at 2500 give 5000, well below the 12-unit
        // wholesale tier.
        var ean = catalog.ResolveItem(C, B, " 7891000100100 ", 2);
        Assert.Equal(("P1", 2m, 2500L, 5000L, false), (ean.ProductId, ean.Quantity, ean.UnitPriceCents, ean.TotalCents, ean.IsWholesalePrice));

        // A box of 12 reaches the wholesale tier.
        var box = catalog.ResolveItem(C, B, "17891000100107");
        // The box code's factor of 12 becomes the quantity and meets PR1-ATACADO's MinQuantity of
        // 12. That gives 12 × 2300 = 27600 instead of 12 × 2500.
        Assert.Equal(("CX", 12m, 2300L, 27600L, true), (box.Unit, box.Quantity, box.UnitPriceCents, box.TotalCents, box.IsWholesalePrice));

        Assert.Equal("P2", catalog.ResolveItem(C, B, "123").ProductId);      // PLU without its zeros
        Assert.Equal(899L, catalog.ResolveItem(C, B, "P3").TotalCents);      // product id

        // Scale label "2 00123 002495 0": the label carries the price, the weight is derived.
        var byPrice = catalog.ResolveItem(C, B, "2001230024950");
        // Code 00123 is P2's PLU and the value field 002495 is read as 24,95. Dividing 2495 by the
        // 4990 per kg gives 0.5 kg.
        Assert.Equal(("P2", 0.5m, 2495L, true), (byPrice.ProductId, byPrice.Quantity, byPrice.TotalCents, byPrice.IsScaleBarcode));

        // With the branch switched to weight labels, the same field carries thousandths of a kilo.
        // So 000750 is 0.75 kg, and 0.75 × 4990 = 3742.5 is rounded to 3743 cents.
        catalog.ConfigureScale(new ScaleBarcodeConfig(C, B, EmbeddedType: EmbeddedDataType.WEIGHT));
        var byWeight = catalog.ResolveItem(C, B, "2001230007500");
        Assert.Equal((0.75m, 3743L), (byWeight.Quantity, byWeight.TotalCents));

        // Each refusal has its own exception type: an item that can't be sold or has no valid
        // price is an invalid operation, a fraction of a whole unit is an argument error, and a
        // code matching nothing is not found.
        Assert.Throws<InvalidOperationException>(() => catalog.ResolveItem(C, B, "7890000000040"));   // blocked
        Assert.Throws<InvalidOperationException>(() => catalog.ResolveItem(C, B, "7890000000057"));   // expired price
        Assert.Throws<ArgumentException>(() => catalog.ResolveItem(C, B, "7894900011517", 0.5m));    // fraction of a unit
        Assert.Throws<KeyNotFoundException>(() => catalog.ResolveItem(C, B, "999"));

        // Description search ignores case ('cola' finds 'Cola'). A barcode prefix also matches:
        // "17891" finds P1 only through its box code, since its unit code starts differently.
        var found = Assert.Single(catalog.SearchProducts(C, B, "cola"));
        Assert.Equal(("P3", 899L, "7894900011517"), (found.ProductId, found.PriceCents, found.MainBarcode));
        Assert.Equal("P1", Assert.Single(catalog.SearchProducts(C, B, "17891")).ProductId);
    }

    /// <summary>
    /// Of P1's three prices only PR1 is both active and free of a minimum quantity. The wholesale
    /// row and the inactive row must not become the terminal price, whatever their position in the
    /// list.
    /// </summary>
    [Fact]
    public void LegacyTerminalPrice_IsTheActiveBasePrice_WhateverTheRowOrder()
    {
        using var store = new TestStore();
        new CatalogService(store.Database).SyncCatalogSnapshot(new CatalogSnapshot(C, B, "1", [new("P1", C, B, "Arroz", null, null, "UN", false, false, false, false, 1)],
            [], [new("PR1", "P1", C, B, "UN", 2500), new("PR1-ATACADO", "P1", C, B, "UN", 2300, MinQuantity: 12m), new("PR1-OLD", "P1", C, B, "UN", 1900, IsActive: false)]));
        Assert.Equal(2500L, store.Scalar("SELECT cents FROM prices WHERE product_id='P1' AND terminal_id=$t", ("$t", TestStore.Terminal)));
    }

    [Fact]
    public void ProductSentWithoutSection_IsFiledUnderGeral()
    {
        using var store = new TestStore();
        var catalog = new CatalogService(store.Database);
        catalog.SyncCatalogSnapshot(new CatalogSnapshot(C, B, "1", [new("P9", C, B, "Vela", null, null, "UN", false, false, false, false, 1)],
            [], [new("PR9", "P9", C, B, "UN", 350)]));
        // The snapshot sent a null section, and the resolved item reports "Geral" instead.
        Assert.Equal("Geral", catalog.ResolveItem(C, B, "P9").Section);
    }
}
