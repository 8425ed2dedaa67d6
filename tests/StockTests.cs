/*
 * Tests that the stock download writes Mintsoft levels onto products and attribute combinations
 * and deducts recent orders not yet uploaded. Each test first calls SetUpPluginAsync with its
 * settings, then MakeOrdersRecentAsync, then drives the configure page, and finally reads the rows
 * back. The first test also checks the SKUs reported missing and the stock history written. The
 * second test uploads before downloading, so that uploaded orders and a skipped pickup order stay
 * out of the deduction.
 */
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Xunit;

namespace Mintsoft.Tests;

public class StockTests : StandInTest
{
    /// <summary>
    /// Orders 1 (MS-TEE-L x2, MS-MUG-01), 3 (pickup, MS-CAP-01) and 8 (MS-TEE-S, MS-CAP-01 x2) become recent, not yet uploaded orders
    /// </summary>
    protected async Task MakeOrdersRecentAsync()
    {
        // Each changed order is saved with UpdateAsync so that the next configure action sees its
        // new creation time.
        foreach (var order in (await RowsAsync<Order>()).Where(order => order.Id is 1 or 3 or 8))
        {
            order.CreatedOnUtc = DateTime.UtcNow.AddDays(-1);
            await UpdateAsync(order);
        }
    }

    [Fact]
    public async Task RunStockSetsProductsAndCombinationsLessOrdersNotUploaded()
    {
        await SetUpPluginAsync(("DownloadStock", "true"));
        await MakeOrdersRecentAsync();

        // The returned page carries the notifications that the summary assertion reads.
        var page = await ConfigureAsync("run-stock");

        // Six processed plus three skipped covers nine SKUs, and the three skipped are the ones
        // the log entry below names.
        Assert.Contains("Stock download: 6 processed, 6 updated, 0 failed, 3 skipped.", Notifications(page));
        var products = (await RowsAsync<Product>()).ToDictionary(product => product.Sku, product => product.StockQuantity);
        var combinations = (await RowsAsync<ProductAttributeCombination>()).ToDictionary(combination => combination.Sku, combination => combination.StockQuantity);
        Assert.Equal((49, 25, 2, 14), (products["MS-MUG-01"], products["MS-BOOK-01"], products["MS-CAP-01"], products["PAL-01"]));
        Assert.Equal((11, 0, 8, 2), (combinations["MS-TEE-S"], combinations["MS-TEE-M"], combinations["MS-TEE-L"], combinations["GIFTBOX-MUG"]));
        var logs = await RowsAsync<MintsoftLog>();
        // Replace turns the expected details into the platform's line separator, so the comparison
        // holds on Windows and on Unix alike.
        Assert.Contains(logs, log => log.Message == "3 skus were not found in mintsoft inventory" && log.Details == "GIFTBOX-MUG\nPAL-01\nPOSTER-2".Replace("\n", Environment.NewLine));
        // A stock quantity of 49 matches the level asserted above for MS-MUG-01.
        Assert.Contains(await RowsAsync<StockQuantityHistory>(), entry => entry.Message == "Stock level downloaded from Mintsoft" && entry.StockQuantity == 49);
    }

    [Fact]
    public async Task UploadedAndSkippedPickupOrdersAreNotDeducted()
    {
        // Warehouse and stock level type are set here as well, so these levels are not compared
        // against those of the first test.
        await SetUpPluginAsync(("DownloadStock", "true"), ("SkipPickupInStoreOrders", "true"), ("StockWarehouseId", "1"), ("StockLevelTypeId", "20"));
        await MakeOrdersRecentAsync();
        // Running the upload first marks the recent orders as uploaded before the stock run checks
        // which orders to deduct.
        await ConfigureAsync("run-upload");

        await ConfigureAsync("run-stock");

        var products = (await RowsAsync<Product>()).ToDictionary(product => product.Sku, product => product.StockQuantity);
        var combinations = (await RowsAsync<ProductAttributeCombination>()).ToDictionary(combination => combination.Sku, combination => combination.StockQuantity);
        Assert.Equal((45, 5), (products["MS-MUG-01"], products["MS-CAP-01"]));
        Assert.Equal((14, 7), (combinations["MS-TEE-S"], combinations["MS-TEE-L"]));
    }
}
