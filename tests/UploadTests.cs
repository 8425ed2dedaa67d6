using System.Text;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Xunit;

namespace Mintsoft.Tests;

public class UploadTests : StandInTest
{
    protected async Task<JArray> MintsoftOrdersAsync() => JArray.Parse(await Warehouse.GetStringAsync("/stand-in"));

    [Fact]
    public async Task RunUploadQueuesAndUploadsPaidOrdersAndLinksTheOneAlreadyInMintsoft()
    {
        await SetUpPluginAsync();
        (await Warehouse.PutAsync("/api/Order", new StringContent("""{"OrderNumber":"1008","ExternalOrderReference":"8","OrderItems":[{"SKU":"MS-CAP-01","Quantity":2}]}""",
            Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        var page = await ConfigureAsync("run-upload");

        // Three uploads are orders 1 and 4 plus the linked order 8, and the two failures are
        // orders 6 and 7.
        Assert.Contains("Order upload: 5 processed, 3 uploaded, 2 failed, 0 skipped.", Notifications(page));
        var rows = await RowsAsync<MintsoftOrderSync>();
        Assert.Equal([1, 4, 6, 7, 8], rows.Select(row => row.OrderId).Order());
        var mintsoftOrders = await MintsoftOrdersAsync();
        // The seeded order stays first and only two new orders follow it, which shows that order 8
        // was not sent a second time.
        Assert.Equal(["1008", "1001", "1004"], mintsoftOrders.Select(order => (string)order["OrderNumber"]));
        Assert.Equal((MintsoftSyncStatus.Uploaded, 10001), (rows.Single(row => row.OrderId == 8).Status, rows.Single(row => row.OrderId == 8).MintsoftOrderId));
        Assert.Equal((int)mintsoftOrders[1]["ID"], rows.Single(row => row.OrderId == 1).MintsoftOrderId);
        Assert.Equal("1", (string)mintsoftOrders[1]["ExternalOrderReference"]);
        Assert.Contains(await RowsAsync<OrderNote>(), note => note.OrderId == 8 && note.Note.Contains("Order uploaded to Mintsoft. ID: 10001"));
        Assert.Contains(await RowsAsync<MintsoftLog>(), log => log.OrderId == 8 && log.Message.EndsWith("MintsoftOrderId: 10001 The order was already in Mintsoft."));

        var failed = rows.Single(row => row.OrderId == 7);
        Assert.Equal((MintsoftSyncStatus.Failed, 1), (failed.Status, failed.Attempts));
        Assert.Contains("SKU 'GIFTBOX-MUG' does not exist.", failed.LastError);
        // The bounds hold because NextAttemptOnUtc was set during the run, and these bounds are
        // taken after it.
        Assert.InRange(failed.NextAttemptOnUtc.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(5));
    }

    [Fact]
    public async Task AutomaticQueueTakesPaidOrdersFromTheDateWithAuthorizedAndPickupOrdersAsSet()
    {
        await SetUpPluginAsync(("UploadOrdersFromDate", "2025-11-01T12:00"), ("UploadAuthorizedOrders", "true"), ("SkipPickupInStoreOrders", "true"));

        await ConfigureAsync("run-upload");
        // The pickup order 3 is left out while SkipPickupInStoreOrders is true.
        Assert.Equal([6, 7, 8], (await RowsAsync<MintsoftOrderSync>()).Select(row => row.OrderId).Order());

        await ConfigureAsync("save", ("SkipPickupInStoreOrders", "false"));
        // After saving the setting, only order 3 is newly queued and uploaded.
        Assert.Contains("Order upload: 1 processed, 1 uploaded, 0 failed, 0 skipped.", Notifications(await ConfigureAsync("run-upload")));
        Assert.Equal(MintsoftSyncStatus.Uploaded, (await SyncRowAsync(3)).Status);
    }

    [Fact]
    public async Task RejectedOrderIsRetriedWhenDueAndAbandonedAfterTheMaximumAttempts()
    {
        await SetUpPluginAsync(("MaxUploadAttempts", "2"));
        await ConfigureAsync("run-upload");

        // The immediate second run does nothing, because the failed rows are not due yet.
        Assert.Contains("Order upload: 0 processed, 0 uploaded, 0 failed, 0 skipped.", Notifications(await ConfigureAsync("run-upload")));

        var row = await SyncRowAsync(7);
        // Backdating the retry time makes order 7 due on the next run.
        row.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
        await UpdateAsync(row);

        Assert.Contains("Order upload: 1 processed, 0 uploaded, 1 failed, 0 skipped.", Notifications(await ConfigureAsync("run-upload")));
        row = await SyncRowAsync(7);
        // The second failure reaches MaxUploadAttempts of 2, so the row is abandoned and has no
        // retry time left.
        Assert.Equal((MintsoftSyncStatus.Abandoned, 2, null), (row.Status, row.Attempts, row.NextAttemptOnUtc));
        Assert.Contains(await RowsAsync<OrderNote>(), note => note.OrderId == 7 && note.Note.Contains("failed 2 times and has been abandoned"));
        // Three warehouse orders means no further order reached Mintsoft.
        Assert.Equal(3, (await MintsoftOrdersAsync()).Count);
    }

    [Fact]
    public async Task UploadTaskUploadsAndDeletesOldLogRecords()
    {
        await SetUpPluginAsync();
        // The connection check writes exactly one log record, which Single relies on.
        await ConfigureAsync("check-connection");
        var entry = (await RowsAsync<MintsoftLog>()).Single();
        // Backdating by 31 days makes this record one the task is expected to delete.
        entry.CreatedOnUtc = DateTime.UtcNow.AddDays(-31);
        await UpdateAsync(entry);

        // The type string holds the full type name followed by a comma and the assembly, so the
        // task is matched by prefix.
        var task = (await RowsAsync<ScheduleTask>()).Single(task => task.Type.StartsWith("MelveVo.Plugin.Misc.Mintsoft.Services.UploadOrdersTask,"));
        await PostAsync($"/Admin/ScheduleTask/RunNow/{task.Id}");

        Assert.Equal(3, (await MintsoftOrdersAsync()).Count);
        Assert.DoesNotContain(await RowsAsync<MintsoftLog>(), log => log.Id == entry.Id);
        // LastSuccessUtc is set only when the task run finished successfully.
        Assert.NotNull((await RowsAsync<ScheduleTask>()).Single(item => item.Id == task.Id).LastSuccessUtc);
    }
}
