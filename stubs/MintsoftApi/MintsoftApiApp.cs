// Stand-in for the Mintsoft REST API (in memory, seeded from mintsoft-data.json) and for the licence server, which always refuses.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MintsoftApi;

/// <summary>
/// Builds the Mintsoft API stand-in web application
/// </summary>
public static class MintsoftApiApp
{
    #region Utilities

    private static string? Text(JsonNode? node, string name) => node?[name]?.ToString();

    private static bool Same(string? first, string? second) => string.Equals(first?.Trim(), second?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static JsonObject Message(string message) => new() { ["Message"] = message };

    #endregion

    #region Methods

    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// Creates the application; args may hold --urls and --data &lt;file&gt;
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5081");

        var dataFile = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "mintsoft-data.json");
        var data = JsonNode.Parse(File.ReadAllText(dataFile), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
        // Orders exist only in this list, so every order is lost when the process stops, unlike
        // the Mintsoft service, which keeps them.
        var orders = new List<JsonObject>();

        IResult Json(JsonNode? node, int status = 200)
        {
            lock (orders)
                return Results.Content(node?.ToJsonString() ?? "null", "application/json", null, status);
        }

        JsonArray Page(IEnumerable<JsonNode> items, int pageNo, int limit) =>
            new(items.Skip((pageNo - 1) * limit).Take(limit).Select(item => item.DeepClone()).ToArray());

        JsonObject? Find(int id) => orders.FirstOrDefault(order => (int?)order["ID"] == id);

        void SetStatus(JsonObject order, string name)
        {
            order["OrderStatusId"] = (int)data["OrderStatuses"]!.AsArray().First(status => Same(Text(status, "Name"), name))!["ID"]!;
            order["OrderStatus"] = name;
            order["LastUpdated"] = DateTime.UtcNow.ToString("o");
        }

        var app = builder.Build();

        //every API call but Auth needs the account's key
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/Auth") && context.Request.Headers["ms-apikey"] != Text(data, "ApiKey"))
            {
                await Json(Message("Authorization has been denied for this request."), 401).ExecuteAsync(context);
                return;
            }

            await next();
        });

        var api = app.MapGroup("/api");

        api.MapPost("/Auth", (JsonObject login) => Text(login, "Username") == Text(data, "Username") && Text(login, "Password") == Text(data, "Password")
            ? Json(Text(data, "ApiKey"))
            : Json(Message("The username or password is incorrect."), 401));

        foreach (var (route, list) in new[] { ("Warehouse", "Warehouses"), ("Order/Channels", "Channels"), ("Courier/Services", "CourierServices"),
            ("Order/Statuses", "OrderStatuses"), ("RefData/Countries", "Countries"), ("Client", "Clients") })
            api.MapGet(route, () => Json(data[list]));

        api.MapPut("/Order", (JsonObject order) =>
        {
            lock (orders)
            {
                var items = order["OrderItems"] as JsonArray ?? new JsonArray();
                var unknownSku = items.Select(item => Text(item, "SKU")).FirstOrDefault(sku => !data["StockLevels"]!.AsArray().Any(level => Same(Text(level, "SKU"), sku)));
                var courierId = (int?)order["CourierServiceId"];
                var courierName = Text(order, "CourierService");
                var courier = data["CourierServices"]!.AsArray().FirstOrDefault(service => (int?)service!["ID"] == courierId || Same(Text(service, "Name"), courierName));

                var error = items.Count == 0 ? "The order has no items."
                    : unknownSku != null ? $"SKU '{unknownSku}' does not exist."
                    : (courierId != null || !string.IsNullOrWhiteSpace(courierName)) && courier == null ? $"Courier service '{courierName ?? courierId.ToString()}' does not exist."
                    : null;
                var result = new JsonObject { ["OrderId"] = 0, ["OrderNumber"] = Text(order, "OrderNumber"), ["Success"] = error == null, ["Message"] = error };

                if (error == null)
                {
                    var id = (int)data["NextOrderId"]!;
                    data["NextOrderId"] = id + 1;
                    order["ID"] = id;
                    result["OrderId"] = id;
                    order["CourierServiceName"] = Text(courier, "Name");
                    SetStatus(order, "Open");
                    result["OrderStatusId"] = (int)order["OrderStatusId"]!;
                    result["OrderStatus"] = "Open";
                    orders.Add(order);
                }

                return Json(new JsonArray(result));
            }
        });

        api.MapGet("/Order/{id:int}", (int id) => Find(id) is { } order ? Json(order) : Json(Message($"Order {id} not found."), 404));

        api.MapGet("/Order/{id:int}/BillingAddress", (int id) => Find(id) is { } order
            ? Json(order["BillingAddress"] ?? new JsonObject())
            : Json(Message($"Order {id} not found."), 404));

        api.MapPost("/Order/{id:int}/Cancel", (int id) =>
        {
            lock (orders)
            {
                if (Find(id) is not { } order)
                    return Json(Message($"Order {id} not found."), 404);

                var status = Text(order, "OrderStatus");
                var allowed = !Same(status, "Despatched") && !Same(status, "Cancelled");
                if (allowed)
                    SetStatus(order, "Cancelled");

                return Json(new JsonObject { ["OrderId"] = id, ["Success"] = allowed, ["Message"] = allowed ? "Order cancelled." : $"The order cannot be cancelled: its status is {status}." });
            }
        });

        api.MapGet("/Order/Search", (string orderNumber, int? clientId) => Json(Page(orders.Where(order => Same(Text(order, "OrderNumber"), orderNumber) &&
            (clientId == null || (int?)order["ClientId"] == clientId)), 1, int.MaxValue)));

        api.MapGet("/Order/List", (int orderStatusId, DateTime sinceLastUpdated, int pageNo, int limit, int? clientId) => Json(Page(orders.Where(order =>
            (int?)order["OrderStatusId"] == orderStatusId &&
            DateTime.Parse(Text(order, "LastUpdated")!).ToUniversalTime() >= sinceLastUpdated &&
            (clientId == null || (int?)order["ClientId"] == clientId)), pageNo, limit)));

        api.MapGet("/Product/StockLevels", (int? warehouseId, int pageNo, int limit) => Json(Page(data["StockLevels"]!.AsArray()
            .Where(level => warehouseId == null || (int?)level!["WarehouseId"] == warehouseId)!, pageNo, limit)));

        //the stand-in's own calls: the person playing the warehouse lists the orders and despatches one
        app.MapGet("/stand-in", () => Json(Page(orders, 1, int.MaxValue)));

        app.MapPost("/stand-in/despatch/{id:int}", (int id, string? trackingNumber, string? trackingUrl, string? courierService) =>
        {
            lock (orders)
            {
                if (Find(id) is not { } order)
                    return Json(Message($"Order {id} not found."), 404);

                if (Same(Text(order, "OrderStatus"), "Despatched") || Same(Text(order, "OrderStatus"), "Cancelled"))
                    return Json(Message($"Order {id} is {Text(order, "OrderStatus")}."), 409);

                SetStatus(order, "Despatched");
                order["DespatchDate"] = order["LastUpdated"]!.DeepClone();
                order["TrackingNumber"] = trackingNumber;
                order["TrackingUrl"] = trackingUrl;
                order["CourierServiceName"] = courierService ?? Text(order, "CourierServiceName");

                return Json(order);
            }
        });

        app.Map("/licence/{**path}", () => Results.Json(new { success = false, message = "This licence server stand-in refuses every registration and trial request." }, statusCode: 403));

        return app;
    }

    #endregion
}
