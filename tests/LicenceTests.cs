/*
 * Tests how licence state gates the plugin, using the licence path of the Mintsoft app, whose URL
 * StandInTest passes to the host. One test shows a serial number and a trial extension both
 * refused with the server's message while the trial keeps synchronization running; the other moves
 * the stored trial start back 31 days and checks that every sync path stops with the expiry
 * message.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.Mintsoft;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.ScheduleTasks;
using Xunit;

namespace Mintsoft.Tests;

public class LicenceTests : StandInTest
{
    /// <summary>
    /// The full text built from the licence server's refusal; it follows a serial-number prefix
    /// after a save and stands alone after ExtendTrial.
    /// </summary>
    protected const string Refusal = "The licence server refused the request: This licence server stand-in refuses every registration and trial request.";

    [Fact]
    public async Task SerialNumberAndTrialExtensionAreRefusedByTheLicenceServer()
    {
        var page = await SetUpPluginAsync();
        Assert.Contains("<td>Trial</td>", page);
        Assert.DoesNotContain(Notifications(page), text => text.Contains("licence"));

        page = await ConfigureAsync("save", ("SerialNumber", "SERIAL-1"));
        Assert.Contains("The serial number is not confirmed. " + Refusal, Notifications(page));
        Assert.Contains("<td>Trial</td>", page);

        Assert.Contains(Refusal, Notifications(await GetAsync("/Admin/MintsoftSettings/ExtendTrial")));
        // Even with the licence refused, the trial still lets the upload run process orders.
        Assert.Contains("Order upload: 5 processed, 3 uploaded, 2 failed, 0 skipped.", Notifications(await ConfigureAsync("run-upload")));
    }

    [Fact]
    public async Task ExpiredTrialStopsEverySynchronizationWithItsMessage()
    {
        await SetUpPluginAsync(("DownloadStock", "true"));
        await ConfigureAsync("run-upload");
        // Moving the trial start back 31 days ends the 30-day trial shown on the configuration
        // page; order 7's failed row gets a null NextAttemptOnUtc so its unchanged attempt count
        // afterwards comes from the expiry, not from a retry delay.
        var start = (await RowsAsync<GenericAttribute>()).Single(attribute => attribute.Key == MintsoftDefaults.StoreTrialStartAttribute);
        start.Value = DateTime.UtcNow.AddDays(-31).ToString("O", CultureInfo.InvariantCulture);
        await UpdateAsync(start);
        var failed = await SyncRowAsync(7);
        failed.NextAttemptOnUtc = null;
        await UpdateAsync(failed);
        const string expired = "The trial period of the Mintsoft plugin ended on";

        var page = await GetAsync("/Admin/MintsoftSettings/Configure");
        Assert.Contains("<td>Trial expired</td>", page);
        Assert.Contains(Notifications(page), text => text.StartsWith(expired));
        foreach (var button in new[] { "run-upload", "run-tracking", "run-stock" })
            Assert.Contains(Notifications(await ConfigureAsync(button)), text => text.StartsWith(expired));

        // The upload schedule task is run as well; afterwards order 7 still has one attempt and
        // three Mintsoft orders remain Open, so no path changed anything.
        var task = (await RowsAsync<ScheduleTask>()).Single(task => task.Type.Contains(".UploadOrdersTask,"));
        await PostAsync($"/Admin/ScheduleTask/RunNow/{task.Id}");
        foreach (var (action, orderId) in new[] { ("UploadOrder", 7), ("RefreshOrder", 1), ("CancelOrder", 1) })
        {
            // Each order action returns false and leaves the expiry text as a notification on the
            // next order page load.
            Assert.False((bool)JObject.Parse(await PostAsync($"/Admin/MintsoftOrderSync/{action}", ("orderId", orderId.ToString())))["result"]);
            Assert.Contains(Notifications(await GetAsync("/Admin/Order/Edit/1")), text => text.Contains(expired));
        }

        Assert.Equal(1, (await SyncRowAsync(7)).Attempts);
        Assert.Equal(3, JArray.Parse(await Warehouse.GetStringAsync("/stand-in")).Count(order => (string)order["OrderStatus"] == "Open"));
        Assert.Contains(expired, await GetAsync("/Admin/System/Warnings"));
    }
}
