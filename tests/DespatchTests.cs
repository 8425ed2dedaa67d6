/*
 * Tests the tracking download and cancellation paths after orders have been uploaded to the
 * Mintsoft app. DespatchAsync and direct calls through Warehouse change orders on the Mintsoft
 * side, then run-tracking, cancelling the store order or the CancelOrder action carry the change
 * back into shipments, order notes, queued emails and sync rows. MintsoftStatusAsync reads the
 * status straight from the Mintsoft API to confirm a cancellation reached it. A last test checks
 * that the message template list offers the plugin's shipment tokens.
 */
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Xunit;

namespace Mintsoft.Tests;

public class DespatchTests : StandInTest
{
    /// <summary>
    /// Reads the order through the Warehouse client, which sends the API key header, and returns
    /// its OrderStatus field.
    /// </summary>
    protected async Task<string> MintsoftStatusAsync(int mintsoftOrderId) =>
        (string)JObject.Parse(await Warehouse.GetStringAsync($"/api/Order/{mintsoftOrderId}"))["OrderStatus"];

    [Fact]
    public async Task RunTrackingShipsTheDespatchedOrderOnceAndNotifiesTheCustomer()
    {
        await SetUpPluginAsync();
        await ConfigureAsync("run-upload");
        var row = await SyncRowAsync(1);
        // Only order 1's Mintsoft order is despatched, so the first tracking run reports one
        // despatched among three processed.
        await DespatchAsync(row.MintsoftOrderId.Value, "TN1");

        Assert.Contains("Tracking download: 3 processed, 1 despatched, 0 failed, 0 skipped.", Notifications(await ConfigureAsync("run-tracking")));

        // The shipment for order 1 carries the tracking number, a shipped date, three items in
        // total and the tracking URL stored as a generic attribute on the shipment.
        var shipment = (await RowsAsync<Shipment>()).Single(item => item.OrderId == 1);
        Assert.Equal("TN1", shipment.TrackingNumber);
        Assert.NotNull(shipment.ShippedDateUtc);
        Assert.Equal(3, (await RowsAsync<ShipmentItem>()).Where(item => item.ShipmentId == shipment.Id).Sum(item => item.Quantity));
        Assert.Contains(await RowsAsync<GenericAttribute>(), attribute => attribute.EntityId == shipment.Id && attribute.Value == "https://track.example/TN1");
        Assert.Equal(ShippingStatus.Shipped, (await RowsAsync<Order>()).Single(order => order.Id == 1).ShippingStatus);
        // Exactly one email is queued, and its body includes the tracking URL and the courier
        // service name given at despatch.
        var email = (await RowsAsync<QueuedEmail>()).Single();
        Assert.Contains("https://track.example/TN1", email.Body);
        Assert.Contains("DPD Next Day", email.Body);

        row = await SyncRowAsync(1);
        Assert.Equal((MintsoftSyncStatus.Despatched, shipment.Id, "TN1", "https://track.example/TN1", "DPD Next Day"),
            (row.Status, row.ShipmentId, row.TrackingNumber, row.TrackingUrl, row.CourierService));
        Assert.NotNull(row.DespatchedOnUtc);

        // On the second run processed falls from 3 to 2 after order 1 was despatched, while the
        // shipment, order note and email counts stay the same, so the despatch is handled once.
        var notes = (await RowsAsync<OrderNote>()).Count(note => note.OrderId == 1);
        Assert.Contains("Tracking download: 2 processed, 0 despatched, 0 failed, 0 skipped.", Notifications(await ConfigureAsync("run-tracking")));
        Assert.Single(await RowsAsync<Shipment>(), item => item.OrderId == 1);
        Assert.Equal(notes, (await RowsAsync<OrderNote>()).Count(note => note.OrderId == 1));
        Assert.Single(await RowsAsync<QueuedEmail>());
    }

    [Fact]
    public async Task CancellationInMintsoftIsRecorded()
    {
        await SetUpPluginAsync();
        await ConfigureAsync("run-upload");
        var row = await SyncRowAsync(8);
        (await Warehouse.PostAsync($"/api/Order/{row.MintsoftOrderId}/Cancel", null)).EnsureSuccessStatusCode();

        // The cancel was posted straight to the Mintsoft API; the tracking run then records
        // Cancelled on the sync row, adds an order note and creates no shipment.
        await ConfigureAsync("run-tracking");

        row = await SyncRowAsync(8);
        Assert.Equal((MintsoftSyncStatus.Cancelled, "Cancelled"), (row.Status, row.MintsoftStatus));
        Assert.Contains(await RowsAsync<OrderNote>(), note => note.OrderId == 8 && note.Note.Contains("has been cancelled in Mintsoft"));
        Assert.DoesNotContain(await RowsAsync<Shipment>(), shipment => shipment.OrderId == 8);
    }

    [Fact]
    public async Task CancellingTheOrderInTheStoreCancelsItInMintsoftWhenItsStatusAllows()
    {
        // CancellableOrderStatuses lists the Mintsoft statuses in which a store cancellation also
        // cancels the Mintsoft order; order 8 is despatched first, so its Mintsoft order stays
        // Despatched with a note, while order 1 is cancelled there.
        await SetUpPluginAsync(("CancellableOrderStatuses", "Open, Packed"));
        await ConfigureAsync("run-upload");
        var (uploaded, despatched) = (await SyncRowAsync(1), await SyncRowAsync(8));
        await DespatchAsync(despatched.MintsoftOrderId.Value, "TN8");

        await PostAsync("/Admin/Order/Cancel/1");
        await PostAsync("/Admin/Order/Cancel/8");

        Assert.Equal("Cancelled", await MintsoftStatusAsync(uploaded.MintsoftOrderId.Value));
        Assert.Equal(MintsoftSyncStatus.Cancelled, (await SyncRowAsync(1)).Status);
        Assert.Contains(await RowsAsync<OrderNote>(), note => note.OrderId == 1 && note.Note.Contains($"Mintsoft order #{uploaded.MintsoftOrderId} was cancelled"));
        Assert.Equal("Despatched", await MintsoftStatusAsync(despatched.MintsoftOrderId.Value));
        Assert.Contains(await RowsAsync<OrderNote>(), note => note.OrderId == 8 && note.Note.Contains("cannot be cancelled in Mintsoft because its status is Despatched"));

        // The CancelOrder action cancels order 4's Mintsoft order on request, apart from any store
        // cancellation.
        Assert.True((bool)JObject.Parse(await PostAsync("/Admin/MintsoftOrderSync/CancelOrder", ("orderId", "4")))["result"]);
        Assert.Equal("Cancelled", await MintsoftStatusAsync((await SyncRowAsync(4)).MintsoftOrderId.Value));
    }

    [Fact]
    public async Task ShipmentTokensAreOfferedToMessageTemplates()
    {
        await SetUpPluginAsync();

        // The template list page shows both tokens, so the plugin adds them to the tokens offered
        // to message templates.
        var page = await GetAsync("/Admin/MessageTemplate/List");

        Assert.Contains("%{trackingNumber}%", page);
        Assert.Contains("%{courierService}%", page);
    }
}
