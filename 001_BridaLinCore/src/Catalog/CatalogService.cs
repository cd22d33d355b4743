/*
 * Keeps a branch's product catalog in a local SQLite database and turns a scanned or typed code
 * into a priced sale line without a network. SyncCatalogSnapshot upserts scale settings, products,
 * barcodes and prices in one transaction. It also copies active base prices into per-terminal
 * products and prices tables and records the sync state. ResolveItem reads the branch's scale
 * settings, tries the code as a scale label, then falls back to a barcode lookup and then a
 * product-id/PLU lookup, picks a price through FindActivePrice and computes the total in cents.
 * Each public method and helper opens and disposes its own connection; only the sync writes and
 * ConfigureScale run inside a transaction.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using BridaLin.Core;
using BridaLin.Core.Offline;
using BridaLin.Core.Storage;

namespace BridaLin.Core.Catalog;

/// <summary>Motor de Codificação (Barcode Engine) e Motor de Preços Offline.</summary>
public sealed class CatalogService
{
    /// <summary>
    /// Connection source: every method calls Open and disposes the connection before returning, so
    /// no connection is kept between calls.
    /// </summary>
    private LocalDatabase _database;
    /// <summary>
    /// Injectable clock behind Now, which feeds created_at/updated_at, the sync timestamp, the
    /// default legacy expiry and the price-expiry checks; a test can pass a fixed TimeProvider.
    /// </summary>
    private readonly TimeProvider _clock;
    public CatalogService(LocalDatabase database, TimeProvider? clock = null)
    {
        _database = database;
        _clock = clock ?? TimeProvider.System;
    }
    /// <summary>
    /// Whole Unix seconds, the same scale as valid_until, so ResolveItem can compare the two
    /// directly.
    /// </summary>
    private long Now => _clock.GetUtcNow().ToUnixTimeSeconds();

    //    BARCODE ENGINE CONFIG
    public void ConfigureScale(ScaleBarcodeConfig config)
    {
        using SqliteConnection db = _database.Open();
        using SqliteTransaction tx = db.BeginTransaction();
        // Upsert keyed on (company_id, branch_id), so each branch holds one scale config and
        // calling again replaces it; the enum is stored as its name, which GetScaleConfig parses
        // back, and the divisor is stored as a double.
        Sql.Run(db, tx,
            @"INSERT INTO catalog_scale_configs(company_id, branch_id, prefix, item_code_length, embedded_type, weight_divisor)
VALUES($c, $b, $p, $l, $t, $d)
ON CONFLICT(company_id, branch_id) DO UPDATE SET
    prefix=$p, item_code_length=$l, embedded_type=$t, weight_divisor=$d",
            ("$c", config.CompanyId), ("$b", config.BranchId), ("$p", config.Prefix),
            ("$l", config.ItemCodeLength), ("$t", config.EmbeddedType.ToString()),
            ("$d", (double)config.WeightDivisor));
        // Disposing a SqliteTransaction that was never committed rolls it back, so if the insert
        // throws nothing is written.
        tx.Commit();
    }

    /// <summary>
    /// Returns the stored scale settings for the branch, or factory defaults when the branch has no
    /// row, so callers never get null.
    /// </summary>
    public ScaleBarcodeConfig GetScaleConfig(string companyId, string branchId)
    {
        using SqliteConnection db = _database.Open();
        using SqliteCommand cmd = Sql.Cmd(db, null,
            @"SELECT prefix, item_code_length, embedded_type, weight_divisor
FROM catalog_scale_configs
WHERE company_id=$c AND branch_id=$b",
            ("$c", companyId), ("$b", branchId));
        using SqliteDataReader reader = cmd.ExecuteReader();
        if (reader.Read())
        {
            // Text that does not parse as an EmbeddedDataType becomes PRICE instead of throwing.
            EmbeddedDataType type = Enum.TryParse<EmbeddedDataType>(reader.GetString(2), out var t) ? t : EmbeddedDataType.PRICE;
            return new ScaleBarcodeConfig(
                companyId, branchId,
                reader.GetString(0),
                reader.GetInt32(1),
                type,
                (decimal)reader.GetDouble(3));
        }

        // Fallback de fabrica: prefixo "2", 5 digitos, preço embutido, divisor 1000
        return new ScaleBarcodeConfig(companyId, branchId, "2", 5, EmbeddedDataType.PRICE, 1000.0m);
    }

    //    SYNC CATALOG SNAPSHOT (UPSERT Local)
    public void SyncCatalogSnapshot(CatalogSnapshot snapshot)
    {
        using SqliteConnection db = _database.Open();
        using SqliteTransaction tx = db.BeginTransaction();

        // 1. Configuracao da balanca local
        if (snapshot.ScaleConfig != null)
        {
            // Written inside the sync transaction, so a failure later in the snapshot also rolls
            // back the scale settings.
            ConfigureScaleInternal(db, tx, snapshot.ScaleConfig);
        }

        // 2. Produtos (SQLite UPSERT)
        foreach (var p in snapshot.Products)
        {
            // created_at is set only on first insert, because the conflict branch updates only
            // updated_at; products missing from the snapshot are not deleted. A null Section is
            // stored as "Geral" and a null ShortDescription as SQL NULL.
            Sql.Run(db, tx,
                @"INSERT INTO catalog_products(
    id, company_id, branch_id, description, short_description,
    section, primary_unit, is_weighed, allow_fractional,
    is_blocked, requires_batch_expiry, info_stock_quantity, created_at, updated_at)
VALUES($id, $c, $b, $desc, $sdesc, $sec, $unit, $weigh, $frac, $block, $batch, $stock, $now, $now)
ON CONFLICT(id, company_id, branch_id) DO UPDATE SET
    description=$desc, short_description=$sdesc, section=$sec, primary_unit=$unit,
    is_weighed=$weigh, allow_fractional=$frac, is_blocked=$block,
    requires_batch_expiry=$batch, info_stock_quantity=$stock, updated_at=$now",
                ("$id", p.Id), ("$c", snapshot.CompanyId), ("$b", snapshot.BranchId),
                ("$desc", p.Description), ("$sdesc", (object?)p.ShortDescription ?? DBNull.Value),
                ("$sec", p.Section ?? "Geral"), ("$unit", p.PrimaryUnit), ("$weigh", p.IsWeighed ? 1 : 0),
                ("$frac", p.AllowFractional ? 1 : 0), ("$block", p.IsBlocked ? 1 : 0),
                ("$batch", p.RequiresBatchExpiry ? 1 : 0), ("$stock", (double)p.InfoStockQuantity),
                ("$now", Now));
        }

        // 3. Códigos de Barras / PLUs
        foreach (var b in snapshot.Barcodes)
        {
            // Barcodes are trimmed before storage to match the trimmed input ResolveItem looks up;
            // a conflict on (barcode, company, branch) repoints an existing code to the new
            // product, unit and multiplier.
            Sql.Run(db, tx,
                @"INSERT INTO catalog_barcodes(barcode, product_id, company_id, branch_id, unit, multiplier, is_plu)
VALUES($bar, $pid, $c, $b, $unit, $mult, $plu)
ON CONFLICT(barcode, company_id, branch_id) DO UPDATE SET
    product_id=$pid, unit=$unit, multiplier=$mult, is_plu=$plu",
                ("$bar", b.Barcode.Trim()), ("$pid", b.ProductId), ("$c", snapshot.CompanyId),
                ("$b", snapshot.BranchId), ("$unit", b.Unit), ("$mult", (double)b.Multiplier),
                ("$plu", b.IsPlu ? 1 : 0));
        }

        // 4. Precos Embutidos / Atacado
        foreach (var pr in snapshot.Prices)
        {
            // Price rows conflict on id alone, and the update branch leaves product_id, company,
            // branch and unit unchanged, so only the amounts, quantity, validity, version and
            // active flag are refreshed.
            Sql.Run(db, tx,
                @"INSERT INTO catalog_prices(
    id, product_id, company_id, branch_id, unit, price_cents,
    min_quantity, valid_from, valid_until, price_table_version, is_active)
VALUES($id, $pid, $c, $b, $unit, $cents, $minq, $vfrom, $vuntil, $ver, $act)
ON CONFLICT(id) DO UPDATE SET
    price_cents=$cents, min_quantity=$minq, valid_from=$vfrom,
    valid_until=$vuntil, price_table_version=$ver, is_active=$act",
                ("$id", pr.Id), ("$pid", pr.ProductId), ("$c", snapshot.CompanyId),
                ("$b", snapshot.BranchId), ("$unit", pr.Unit), ("$cents", pr.PriceCents),
                ("$minq", (double)pr.MinQuantity), ("$vfrom", pr.ValidFrom),
                ("$vuntil", pr.ValidUntil), ("$ver", pr.PriceTableVersion), ("$act", pr.IsActive ? 1 : 0));

            // Only the active base price (no wholesale tier) goes to the legacy tables.
            if (!pr.IsActive || pr.MinQuantity > 1.0m) continue;

            // Tambem sincroniza para as tabelas legadas "prices" e "products" de cada terminal
            using SqliteCommand terminalsCmd = Sql.Cmd(db, tx,
                @"SELECT id FROM terminals WHERE company_id=$c AND branch_id=$b",
                ("$c", snapshot.CompanyId), ("$b", snapshot.BranchId));
            // The terminal list is read once per base price row, before that price's writes.
            using var readerT = terminalsCmd.ExecuteReader();
            // All terminal ids are read into a list first, and the legacy inserts run only after
            // the reader loop finishes.
            var terminals = new List<string>();
            while (readerT.Read()) terminals.Add(readerT.GetString(0));

            // Uses ValidUntil when it is positive, otherwise now plus 31,536,000 seconds (365
            // days); e.g. Now = 1,000,000 gives expires_at = 32,536,000.
            long expires = pr.ValidUntil > 0 ? pr.ValidUntil : Now + 31536000; // 1 ano se nao especificado

            foreach (var term in terminals)
            {
                // Takes the description from the snapshot's own product list and falls back to the
                // product id when the product is not in this snapshot.
                var desc = snapshot.Products.FirstOrDefault(x => x.Id == pr.ProductId)?.Description ?? pr.ProductId;
                // INSERT OR REPLACE overwrites a row that conflicts on the table's keys instead of
                // failing, so re-syncing the same price rewrites that terminal's row.
                Sql.Run(db, tx,
                    @"INSERT OR REPLACE INTO products(id, terminal_id, description, expires_at) VALUES($pid, $t, $desc, $exp)",
                    ("$pid", pr.ProductId), ("$t", term), ("$desc", desc), ("$exp", expires));
                Sql.Run(db, tx,
                    @"INSERT OR REPLACE INTO prices(product_id, terminal_id, cents, expires_at) VALUES($pid, $t, $cents, $exp)",
                    ("$pid", pr.ProductId), ("$t", term), ("$cents", pr.PriceCents), ("$exp", expires));
            }
        }

        // 5. Estado de Sincronizacao
        Sql.Run(db, tx,
            @"INSERT INTO catalog_sync_state(company_id, branch_id, last_sync_timestamp, price_table_version, item_count)
VALUES($c, $b, $now, $ver, $count)
ON CONFLICT(company_id, branch_id) DO UPDATE SET
    last_sync_timestamp=$now, price_table_version=$ver, item_count=$count",
            ("$c", snapshot.CompanyId), ("$b", snapshot.BranchId), ("$now", Now),
            ("$ver", snapshot.Version), ("$count", snapshot.Products.Count));

        // The only commit: products, barcodes, prices, legacy rows and sync state become visible
        // together, or not at all if anything above throws.
        tx.Commit();
    }

    /// <summary>
    /// Same upsert as ConfigureScale, but it runs on the caller's connection and transaction so it
    /// can be part of the snapshot commit.
    /// </summary>
    private static void ConfigureScaleInternal(SqliteConnection db, SqliteTransaction tx, ScaleBarcodeConfig config)
    {
        Sql.Run(db, tx,
            @"INSERT INTO catalog_scale_configs(company_id, branch_id, prefix, item_code_length, embedded_type, weight_divisor)
VALUES($c, $b, $p, $l, $t, $d)
ON CONFLICT(company_id, branch_id) DO UPDATE SET
    prefix=$p, item_code_length=$l, embedded_type=$t, weight_divisor=$d",
            ("$c", config.CompanyId), ("$b", config.BranchId), ("$p", config.Prefix),
            ("$l", config.ItemCodeLength), ("$t", config.EmbeddedType.ToString()),
            ("$d", (double)config.WeightDivisor));
    }

    //    RESOLVE ITEM FOR POS (PRICING ENGINE + BARCODE ENGINE)
    public ResolvedProductItem ResolveItem(string companyId, string branchId, string inputCode, decimal manualQuantity = 1.0m)
    {
        // Blank codes and non-positive quantities are rejected before any database work.
        if (string.IsNullOrWhiteSpace(inputCode))
            throw new ArgumentException("Codigo do produto nao pode ser vazio.");
        if (manualQuantity <= 0) throw new ArgumentException("Quantidade deve ser maior que zero.");

        // The trimmed code is used for every lookup and is returned as BarcodeUsed.
        string barcode = inputCode.Trim();
        // The config is read on every call, so a new snapshot's scale settings apply to the next
        // scan.
        var config = GetScaleConfig(companyId, branchId);

        // 1. Tenta interpretar como Codigo de Balanca (Prefixo + Hibrido PRICE/WEIGHT)
        if (ScaleBarcodeParser.TryParse(barcode, config, out var parsedScale) && parsedScale != null)
        {
            // Tenta buscar o produto pelo ID numerico extraido
            var scaleProduct = FindProductByCodeOrPlu(companyId, branchId, parsedScale.ItemCode);
            // Only a product flagged as weighed takes the scale path; otherwise the code falls
            // through to the normal lookup, so an ordinary barcode that happens to start with the
            // scale prefix can still resolve.
            if (scaleProduct != null && scaleProduct.IsWeighed)
            {
                return ResolveScaleItem(companyId, branchId, scaleProduct, parsedScale, barcode);
            }
            // Se nao achar, cai para a busca padrao de EAN
        }

        // 2. Busca normal via tabela catalog_barcodes (EAN-13, DUN-14, PLU, Caseado)
        string? targetProductId = null;
        // Defaults used when the code is not in catalog_barcodes and the product is found by id or
        // PLU instead.
        string targetUnit = "UN";
        decimal multiplier = 1.0m;

        using (var db = _database.Open())
        using (var cmd = Sql.Cmd(db, null,
            @"SELECT product_id, unit, multiplier
FROM catalog_barcodes
WHERE barcode=$bar AND company_id=$c AND branch_id=$b",
            ("$bar", barcode), ("$c", companyId), ("$b", branchId)))
        using (var reader = cmd.ExecuteReader())
        {
            if (reader.Read())
            {
                targetProductId = reader.GetString(0);
                targetUnit = reader.GetString(1);
                // A box code with multiplier 12 turns one scan into 12 units.
                multiplier = (decimal)reader.GetDouble(2);
            }
        }

        // Se nao achou no EAN, tenta buscar diretamente pelo ID do produto ou PLU
        var product = targetProductId != null
            ? FindProductById(companyId, branchId, targetProductId)
            : FindProductByCodeOrPlu(companyId, branchId, barcode);

        // Neither a barcode row nor a product id/PLU match was found for this branch.
        if (product == null)
            throw new KeyNotFoundException($"Produto com codigo/PLU '{barcode}' nao cadastrado na filial.");

        // Blocked products are refused after lookup, so the message can name the product.
        if (product.IsBlocked)
            throw new InvalidOperationException($"Produto '{product.Description}' (Cod: {product.Id}) esta bloqueado para venda.");

        // A quantidade digitada e multiplicada pelo multiplicador do codigo (ex: cx c/ 12)
        decimal finalQty = manualQuantity * multiplier;

        // Whole-unit rule: 1.5 × multiplier 1 = 1.5 on a product that is neither fractional nor
        // weighed throws, while 0.5 × 12 = 6 passes.
        if (!product.AllowFractional && !product.IsWeighed && Math.Truncate(finalQty) != finalQty)
            throw new ArgumentException($"Produto '{product.Description}' nao aceita quantidade fracionaria ({finalQty}).");

        // 3. Busca Preco Ativo e Valido
        var price = FindActivePrice(companyId, branchId, product.Id, targetUnit, finalQty);
        if (price == null)
            throw new InvalidOperationException($"Nenhum preco valido encontrado para '{product.Description}' na unidade '{targetUnit}'.");

        // A ValidUntil of 0 means no expiry; a positive value in the past blocks the sale until a
        // new sync.
        if (price.ValidUntil > 0 && Now > price.ValidUntil)
            throw new InvalidOperationException($"Tabela de preco expirada para o produto '{product.Description}'. Sincronize com a central.");

        // 4. Motor de Preco Atacado/Kit
        if (price.PriceCents <= 0)
            throw new InvalidOperationException($"Preco do produto '{product.Description}' e invalido (<= 0). Venda bloqueada.");

        // Rounded half away from zero to whole cents: 1.5 × 399 = 598.5 becomes 599.
        long totalCents = (long)decimal.Round(finalQty * price.PriceCents, 0, MidpointRounding.AwayFromZero);
        // Flags a wholesale price only when the chosen row is a tier above 1 and the quantity
        // reaches it; base rows never set the flag.
        bool isWholesale = price.MinQuantity > 1.0m && finalQty >= price.MinQuantity;

        return new ResolvedProductItem(
            ProductId: product.Id,
            Description: product.Description,
            Section: product.Section,
            Unit: targetUnit,
            Quantity: finalQty,
            UnitPriceCents: price.PriceCents,
            TotalCents: totalCents,
            IsWeighed: product.IsWeighed,
            BarcodeUsed: barcode,
            IsWholesalePrice: isWholesale,
            IsScaleBarcode: false,
            ScaleDetails: null,
            PriceTableVersion: price.PriceTableVersion,
            StockInfo: product.InfoStockQuantity
        );
    }

    /// <summary>
    /// Prices a scale label against the product's per-unit price, read at PrimaryUnit with quantity
    /// 1 so a base price row is preferred over wholesale tiers.
    /// </summary>
    private ResolvedProductItem ResolveScaleItem(string companyId, string branchId, ProductItem product, ParsedScaleBarcode parsedScale, string rawBarcode)
    {
        if (product.IsBlocked)
            throw new InvalidOperationException($"Produto pesavel '{product.Description}' esta bloqueado para venda.");

        // Pega o preco base por quilo (unidade do produto, multiplicador 1.0)
        var price = FindActivePrice(companyId, branchId, product.Id, product.PrimaryUnit, 1.0m);
        // With no price row the label's value cannot be turned into a weight or total, so the sale
        // stops here.
        if (price == null)
            throw new InvalidOperationException($"Nenhum preco por quilo encontrado para '{product.Description}'.");

        if (price.ValidUntil > 0 && Now > price.ValidUntil)
            throw new InvalidOperationException($"Preco de balanca expirado para '{product.Description}'.");

        decimal calculatedWeight;
        long totalCents;
        string detail;

        // PRICE labels carry the amount and the weight is derived; otherwise the label carries the
        // weight and the amount is derived.
        if (parsedScale.EmbeddedType == EmbeddedDataType.PRICE)
        {
            long valCents = parsedScale.EmbeddedValueCents ?? 0;
            if (valCents <= 0) throw new InvalidOperationException("Etiqueta com valor zerado ou invalido.");

            // Weight is the label amount divided by the unit price, to 3 decimals: 1250 cents at
            // 2500 per kg gives 0.500.
            calculatedWeight = decimal.Round((decimal)valCents / price.PriceCents, 3, MidpointRounding.AwayFromZero);
            totalCents = valCents;
            detail = $"VALOR EMBUTIDO: R$ {valCents / 100m:N2} | Peso calc: {calculatedWeight:N3} {product.PrimaryUnit}";
        }
        else
        {
            decimal weightKg = parsedScale.EmbeddedWeightKg ?? 0;
            if (weightKg <= 0) throw new InvalidOperationException("Etiqueta com peso zerado ou invalido.");

            calculatedWeight = weightKg;
            // Total is weight times unit price, rounded to whole cents: 0.735 × 2500 = 1837.5
            // becomes 1838.
            totalCents = (long)decimal.Round(weightKg * price.PriceCents, 0, MidpointRounding.AwayFromZero);
            detail = $"PESO EMBUTIDO: {weightKg:N3} {product.PrimaryUnit} | Total calc: R$ {totalCents / 100m:N2}";
        }

        return new ResolvedProductItem(
            ProductId: product.Id,
            Description: product.Description,
            Section: product.Section,
            Unit: product.PrimaryUnit,
            Quantity: calculatedWeight,
            UnitPriceCents: price.PriceCents,
            TotalCents: totalCents,
            IsWeighed: true,
            BarcodeUsed: rawBarcode,
            IsWholesalePrice: false,
            IsScaleBarcode: true,
            ScaleDetails: detail,
            PriceTableVersion: price.PriceTableVersion,
            StockInfo: product.InfoStockQuantity
        );
    }

    //    HELPERS SQLITE
    private ProductItem? FindProductById(string companyId, string branchId, string productId)
    {
        // Exact match on id, company and branch; short_description may be NULL and becomes null.
        using var db = _database.Open();
        using var cmd = Sql.Cmd(db, null,
            @"SELECT id, company_id, branch_id, description, short_description,
       section, primary_unit, is_weighed, allow_fractional,
       is_blocked, requires_batch_expiry, info_stock_quantity
FROM catalog_products
WHERE id=$id AND company_id=$c AND branch_id=$b",
            ("$id", productId), ("$c", companyId), ("$b", branchId));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new ProductItem(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
            r.IsDBNull(4) ? null : r.GetString(4),
            r.GetString(5), r.GetString(6), r.GetInt32(7) == 1, r.GetInt32(8) == 1,
            r.GetInt32(9) == 1, r.GetInt32(10) == 1, (decimal)r.GetDouble(11));
    }

    /// <summary>
    /// Looks up a code first as a barcode, then as a product id. Each lookup matches the trimmed
    /// code, the code without leading zeros, or a stored value whose leading zeros are dropped.
    /// </summary>
    private ProductItem? FindProductByCodeOrPlu(string companyId, string branchId, string codeOrPlu)
    {
        string normalizedPlu = codeOrPlu.Trim();
        // "000123" gives noZeros "123"; an all-zero code such as "000" becomes "0" rather than an
        // empty string.
        string noZeros = normalizedPlu.TrimStart('0');
        if (string.IsNullOrEmpty(noZeros)) noZeros = "0";

        using var db = _database.Open();
        using var cmd = Sql.Cmd(db, null,
            @"SELECT product_id FROM catalog_barcodes
WHERE (barcode=$c1 OR barcode=$c2 OR LTRIM(barcode, '0')=$c2) AND company_id=$c AND branch_id=$b
LIMIT 1",
            ("$c1", normalizedPlu), ("$c2", noZeros), ("$c", companyId), ("$b", branchId));
        
        // ExecuteScalar yields null when no row matches, which moves on to the product-id lookup.
        string? productId = (string?)cmd.ExecuteScalar();
        if (productId != null) return FindProductById(companyId, branchId, productId);

        // Fallback pelo ID direto
        using var cmd2 = Sql.Cmd(db, null,
            @"SELECT id FROM catalog_products
WHERE (id=$c1 OR id=$c2 OR LTRIM(id, '0')=$c2) AND company_id=$c AND branch_id=$b
LIMIT 1",
            ("$c1", normalizedPlu), ("$c2", noZeros), ("$c", companyId), ("$b", branchId));
        
        string? directId = (string?)cmd2.ExecuteScalar();
        return directId != null ? FindProductById(companyId, branchId, directId) : null;
    }

    /// <summary>
    /// Selects one active price for a product, unit and quantity. Candidates are tiers whose
    /// min_quantity is at most the quantity, plus any row with min_quantity at most 1. The ORDER BY
    /// sorts reached tiers by min_quantity, highest first, with ties going to the cheapest.
    /// Example: tiers 1@500, 6@450, 12@400 and quantity 8 leave 1 and 6, so 6@450 is chosen.
    /// </summary>
    private ProductPrice? FindActivePrice(string companyId, string branchId, string productId, string unit, decimal quantity)
    {
        using var db = _database.Open();
        using var cmd = Sql.Cmd(db, null,
            @"SELECT id, product_id, company_id, branch_id, unit, price_cents,
       min_quantity, valid_from, valid_until, price_table_version, is_active
FROM catalog_prices
WHERE product_id=$pid AND company_id=$c AND branch_id=$b AND unit=$u AND is_active=1
  AND (min_quantity<=$q OR min_quantity<=1.0)
ORDER BY (CASE WHEN min_quantity<=$q THEN min_quantity ELSE 0 END) DESC, price_cents ASC
LIMIT 1",
            ("$pid", productId), ("$c", companyId), ("$b", branchId), ("$u", unit), ("$q", (double)quantity));
        using var r = cmd.ExecuteReader();
        // Without a row for the requested unit, the same query is repeated with no unit filter;
        // the returned row may then carry another unit, while ResolveItem still reports its own
        // targetUnit.
        if (!r.Read())
        {
            // Fallback: pega preco principal independentemente da unidade cadastrada
            using var cmd2 = Sql.Cmd(db, null,
                @"SELECT id, product_id, company_id, branch_id, unit, price_cents,
       min_quantity, valid_from, valid_until, price_table_version, is_active
FROM catalog_prices
WHERE product_id=$pid AND company_id=$c AND branch_id=$b AND is_active=1
  AND (min_quantity<=$q OR min_quantity<=1.0)
ORDER BY (CASE WHEN min_quantity<=$q THEN min_quantity ELSE 0 END) DESC, price_cents ASC
LIMIT 1",
                ("$pid", productId), ("$c", companyId), ("$b", branchId), ("$q", (double)quantity));
            using var r2 = cmd2.ExecuteReader();
            if (!r2.Read()) return null;
            return new ProductPrice(
                r2.GetString(0), r2.GetString(1), r2.GetString(2), r2.GetString(3), r2.GetString(4),
                r2.GetInt64(5), (decimal)r2.GetDouble(6), r2.GetInt64(7), r2.GetInt64(8), r2.GetString(9), r2.GetInt32(10) == 1);
        }

        return new ProductPrice(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
            r.GetInt64(5), (decimal)r.GetDouble(6), r.GetInt64(7), r.GetInt64(8), r.GetString(9), r.GetInt32(10) == 1);
    }

    // Busca pagina de produtos (para a grade de venda offline)
    public List<ProductSearchResult> SearchProducts(string companyId, string branchId, string query, int limit = 30)
    {
        // A null or blank query becomes "%%", which matches every product of the branch up to the
        // limit.
        string likePattern = $"%{query?.Trim() ?? ""}%";
        using var db = _database.Open();
        // The price column is the active row with the lowest min_quantity, or 0 when none exists;
        // the barcode column is any one code for the product and may be NULL. Matches are found by
        // id, description or any barcode.
        using var cmd = Sql.Cmd(db, null,
            @"SELECT p.id, p.description, p.section, p.primary_unit,
       COALESCE((SELECT pr.price_cents FROM catalog_prices pr WHERE pr.product_id=p.id AND pr.company_id=p.company_id AND pr.branch_id=p.branch_id AND pr.is_active=1 ORDER BY pr.min_quantity ASC LIMIT 1), 0),
       p.is_weighed, p.is_blocked,
       (SELECT b.barcode FROM catalog_barcodes b WHERE b.product_id=p.id AND b.company_id=p.company_id AND b.branch_id=p.branch_id LIMIT 1),
       p.info_stock_quantity
FROM catalog_products p
WHERE p.company_id=$c AND p.branch_id=$b AND (p.id LIKE $q OR p.description LIKE $q OR EXISTS(SELECT 1 FROM catalog_barcodes b WHERE b.product_id=p.id AND b.company_id=p.company_id AND b.branch_id=p.branch_id AND b.barcode LIKE $q))
ORDER BY p.description ASC
LIMIT $lim",
            ("$c", companyId), ("$b", branchId), ("$q", likePattern), ("$lim", limit));
        using var r = cmd.ExecuteReader();
        var list = new List<ProductSearchResult>();
        while (r.Read())
        {
            list.Add(new ProductSearchResult(
                r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(4),
                r.GetInt32(5) == 1, r.GetInt32(6) == 1, r.IsDBNull(7) ? null : r.GetString(7), (decimal)r.GetDouble(8)
            ));
        }
        // Sorted by description and capped at limit rows; an empty list means no match.
        return list;
    }

    /// <summary>
    /// Returns null until a sync has written a row for this company and branch; otherwise returns
    /// the last sync's Unix time, price table version and product count.
    /// </summary>
    public (long LastSyncTs, string Version, int Count)? GetSyncState(string companyId, string branchId)
    {
        using var db = _database.Open();
        using var cmd = Sql.Cmd(db, null,
            @"SELECT last_sync_timestamp, price_table_version, item_count
FROM catalog_sync_state
WHERE company_id=$c AND branch_id=$b",
            ("$c", companyId), ("$b", branchId));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return (r.GetInt64(0), r.GetString(1), r.GetInt32(2));
    }
}
