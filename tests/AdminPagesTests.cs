/*
 * Exercises the plugin's admin pages end to end through the Browser client from StandInTest: the
 * sync queue grid on the order list, the upload and refresh widget on the order edit page, the
 * Mintsoft log grid and the debug log file. Each test installs and configures the plugin with
 * SetUpPluginAsync, then drives pages with GetAsync, PostAsync and ConfigureAsync, and reads
 * results from JSON grid replies or from notification text. Steps within a test depend on the
 * earlier ones, because uploads, retries and log entries all act on the database state left by the
 * posts before them.
 */
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mintsoft.Tests;

public class AdminPagesTests : StandInTest
{
    /// <summary>
    /// Posts the grid search as page 1 of 15 rows with the given filter fields appended after the
    /// paging fields, then casts the reply's "data" member to an array, so every count asserted
    /// through it is a count within that first page.
    /// </summary>
    protected async Task<JArray> GridAsync(string path, params (string Name, string Value)[] search) =>
        (JArray)JObject.Parse(await PostAsync(path, [("Page", "1"), ("PageSize", "15"), .. search]))["data"];

    [Fact]
    public async Task SyncQueueQueuesSelectedOrdersFiltersAndRetriesRows()
    {
        await SetUpPluginAsync(("OrderUploadModeId", "20"));
        Assert.Contains("Queue selected orders for Mintsoft", await GetAsync("/Admin/Order/List"));

        // Three order IDs are selected but the reply reports two queued and one skipped, so one of
        // orders 1, 7 and 5 is refused; the grid filtered by StatusId 10 then holds exactly the
        // two queued rows.
        var queued = JObject.Parse(await PostAsync("/Admin/MintsoftOrderSync/QueueSelected", ("selectedIds", "1,7,5")));
        Assert.Equal("2 orders queued for the upload, 1 skipped.", (string)queued["message"]);
        Assert.Equal(2, (await GridAsync("/Admin/MintsoftOrderSync/SyncList", ("StatusId", "10"))).Count);

        // Pressing run-upload on the configuration page processes the queued rows; afterwards
        // exactly one row matches StatusId 30, custom order number 1007 with status Failed after
        // one attempt.
        await ConfigureAsync("run-upload");

        var failed = Assert.Single(await GridAsync("/Admin/MintsoftOrderSync/SyncList", ("StatusId", "30")));
        Assert.Equal(("1007", "Failed", 1), ((string)failed["customOrderNumber"], (string)failed["status"], (int)failed["attempts"]));
        Assert.Equal(1, (int)Assert.Single(await GridAsync("/Admin/MintsoftOrderSync/SyncList", ("OrderId", "1")))["orderId"]);
        // Retry posts the failed row's grid id, not an order id; SyncRowAsync(7) then reads that
        // row as Pending with attempts reset to 0, which ties custom order number 1007 to order 7.
        var retried = JObject.Parse(await PostAsync("/Admin/MintsoftOrderSync/RetrySelected", ("selectedIds", (string)failed["id"])));
        Assert.Equal("1 orders queued again, 0 skipped.", (string)retried["message"]);
        Assert.Equal((MintsoftSyncStatus.Pending, 0), ((await SyncRowAsync(7)).Status, (await SyncRowAsync(7)).Attempts));
        Assert.Contains("Mintsoft order sync queue", await GetAsync("/Admin/MintsoftOrderSync/List"));
    }

    [Fact]
    public async Task OrderWidgetUploadsRefreshesAndLinksTheLog()
    {
        await SetUpPluginAsync(("OrderUploadModeId", "20"));

        Assert.Contains("Upload to Mintsoft", await GetAsync("/Admin/Order/Edit/8"));
        // Order 8 has not been uploaded yet, so RefreshOrder returns result false and the reason
        // only appears as a notification on the next load of the edit page, not in the JSON reply.
        var refused = JObject.Parse(await PostAsync("/Admin/MintsoftOrderSync/RefreshOrder", ("orderId", "8")));
        Assert.False((bool)refused["result"]);
        Assert.Contains("The order could not be refreshed: The order has not been uploaded to Mintsoft.", Notifications(await GetAsync("/Admin/Order/Edit/8")));

        Assert.True((bool)JObject.Parse(await PostAsync("/Admin/MintsoftOrderSync/UploadOrder", ("orderId", "8")))["result"]);
        var page = await GetAsync("/Admin/Order/Edit/8");
        // After the upload the edit page shows the Mintsoft order ID 10001 returned by the
        // Mintsoft app, a log link filtered by order 8 and a count of one log entry.
        Assert.Contains("The order was uploaded to Mintsoft, Mintsoft order ID 10001.", Notifications(page));
        Assert.Contains("10001", page);
        Assert.Contains("/Admin/MintsoftLog/List?orderId=8", page);
        Assert.Contains("Log entries (1)", page);

        // DespatchAsync marks Mintsoft order 10001 despatched with tracking number TN8; the
        // following refresh pulls that status, so the page gains the tracking URL and a second log
        // entry.
        await DespatchAsync(10001, "TN8");
        Assert.True((bool)JObject.Parse(await PostAsync("/Admin/MintsoftOrderSync/RefreshOrder", ("orderId", "8")))["result"]);
        page = await GetAsync("/Admin/Order/Edit/8");
        Assert.Contains("The order was refreshed. Mintsoft status: Despatched, synchronization status: Despatched.", Notifications(page));
        Assert.Contains("https://track.example/TN8", page);
        Assert.Contains("Log entries (2)", page);
    }

    [Fact]
    public async Task LogPageFiltersShowsAndDeletesEntries()
    {
        // LogModeId is posted as 20 before the connection check and the upload; later in this test
        // it is saved as 10 to show that a connection check still writes one entry.
        await SetUpPluginAsync(("LogModeId", "20"));
        await ConfigureAsync("check-connection");
        await ConfigureAsync("run-upload");

        // Only order 7 has a log entry, logged at Error level for the order upload; the View page
        // for it shows the PUT request line.
        var entries = await GridAsync("/Admin/MintsoftLog/LogList", ("OrderId", "7"));
        var entry = Assert.Single(entries);
        Assert.Equal(("1007", "Error", "Order upload"), ((string)entry["customOrderNumber"], (string)entry["logLevel"], (string)entry["logType"]));
        // LogLevelId 40 matches both entries written so far and 10 matches none, while a search
        // for the SKU text matches exactly one entry.
        Assert.Equal(2, (await GridAsync("/Admin/MintsoftLog/LogList", ("LogLevelId", "40"))).Count);
        Assert.Empty(await GridAsync("/Admin/MintsoftLog/LogList", ("LogLevelId", "10")));
        Assert.Single(await GridAsync("/Admin/MintsoftLog/LogList", ("SearchText", "GIFTBOX-MUG")));

        var view = await GetAsync($"/Admin/MintsoftLog/View/{entry["id"]}");
        Assert.Contains("PUT http", view);
        // Opening the list with orderId in the query string prefills the OrderId filter field,
        // which is how the log link on the order page narrows the list.
        Assert.Contains("id=\"OrderId\" name=\"OrderId\" value=\"7\"", await GetAsync("/Admin/MintsoftLog/List?orderId=7"));

        // Delete answers with a rendered page whose notification confirms the deletion; one entry
        // is left, and DeleteSelected then removes it by its grid id.
        Assert.Contains("The log entry was deleted.", Notifications(await PostAsync("/Admin/MintsoftLog/Delete", ("id", (string)entry["id"]))));
        var other = Assert.Single(await GridAsync("/Admin/MintsoftLog/LogList"));
        await PostAsync("/Admin/MintsoftLog/DeleteSelected", ("selectedIds", (string)other["id"]));
        Assert.Empty(await GridAsync("/Admin/MintsoftLog/LogList"));

        await ConfigureAsync("save", ("LogModeId", "10"));
        await ConfigureAsync("check-connection");
        Assert.Single(await GridAsync("/Admin/MintsoftLog/LogList"));
        // ClearAll empties the log without any filter fields being posted.
        await PostAsync("/Admin/MintsoftLog/ClearAll");
        Assert.Empty(await GridAsync("/Admin/MintsoftLog/LogList"));
    }

    [Fact]
    public async Task DebugLogFileIsWrittenDownloadedAndCleared()
    {
        await SetUpPluginAsync(("showDebugInfo", "true"), ("DownloadStock", "true"));
        // The file is cleared first so that its content reflects only the stock run below.
        await GetAsync("/Admin/MintsoftSettings/ClearLogFile");

        await ConfigureAsync("run-stock");

        // GetLogFile is read through Browser directly to check the plain text content type; once
        // the file is cleared, the same URL renders a page with an empty-file notification
        // instead.
        var file = await Browser.GetAsync("/Admin/MintsoftSettings/GetLogFile");
        Assert.Equal("text/plain", file.Content.Headers.ContentType.MediaType);
        Assert.Contains("Stock sync. Stores \"Demo store\", \"Second store\": 6 skus in mintsoft", await file.Content.ReadAsStringAsync());

        Assert.Contains("The debug log file was cleared.", Notifications(await GetAsync("/Admin/MintsoftSettings/ClearLogFile")));
        Assert.Contains("The debug log file is empty.", Notifications(await GetAsync("/Admin/MintsoftSettings/GetLogFile")));

        // After showDebugInfo is saved as false, another stock run leaves the file empty, so debug
        // lines are written only while that setting is on.
        await ConfigureAsync("save", ("showDebugInfo", "false"));
        await ConfigureAsync("run-stock");
        Assert.Contains("The debug log file is empty.", Notifications(await GetAsync("/Admin/MintsoftSettings/GetLogFile")));
    }
}
