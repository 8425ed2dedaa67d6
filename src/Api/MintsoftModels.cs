/*
 * Plain data classes with auto-properties and no behaviour. MintsoftNewOrder is the largest: it
 * holds an outgoing order's header, delivery contact, routing ids, money totals, line items,
 * name/value pairs and a separate billing address. MintsoftNewOrderResult holds the outcome of a
 * created order, and the rest hold lookups for warehouses, channels, courier services, order
 * statuses, countries, clients, existing orders and stock levels. Nullable ids and totals let a
 * caller leave a value unset instead of sending zero.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.Mintsoft.Api;

public class MintsoftNewOrder
{
    public string OrderNumber { get; set; }
    public string ExternalOrderReference { get; set; }

    public string Title { get; set; }
    public string CompanyName { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string Address3 { get; set; }
    public string Town { get; set; }
    public string County { get; set; }
    public string PostCode { get; set; }
    public string Country { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
    public string Mobile { get; set; }

    public string CourierService { get; set; }
    /// <summary>
    /// Both a courier service name and a nullable id are carried, so either can be filled while the
    /// other stays null.
    /// </summary>
    public int? CourierServiceId { get; set; }
    public int? ChannelId { get; set; }
    public int? WarehouseId { get; set; }
    public string Currency { get; set; }

    public string Comments { get; set; }
    public string DeliveryNotes { get; set; }
    public string GiftMessages { get; set; }
    public string VATNumber { get; set; }

    /// <summary>
    /// Every total here is nullable, so an unset value stays null rather than becoming 0m; the item
    /// prices below are plain decimals and default to 0.
    /// </summary>
    public decimal? OrderValue { get; set; }
    public decimal? ShippingTotalExVat { get; set; }
    public decimal? ShippingTotalVat { get; set; }
    public decimal? DiscountTotalExVat { get; set; }
    public decimal? DiscountTotalVat { get; set; }
    public decimal? TotalVat { get; set; }

    public int? ClientId { get; set; }

    /// <summary>
    /// Both lists start empty, so callers can Add items without a null check; they are null only if
    /// something assigns null.
    /// </summary>
    public List<MintsoftNewOrderItem> OrderItems { get; set; } = new();
    public List<MintsoftNameValue> OrderNameValues { get; set; } = new();
    /// <summary>
    /// Billing address is a separate object and starts as null; the delivery fields above sit flat
    /// on the order itself.
    /// </summary>
    public MintsoftAddress BillingAddress { get; set; }
}

/// <summary>
/// Quantity, UnitPrice and UnitPriceVat are non-nullable, so an item that is never filled in
/// carries 0 for each.
/// </summary>
public class MintsoftNewOrderItem
{
    public string SKU { get; set; }
    public int Quantity { get; set; }
    public string Details { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitPriceVat { get; set; }
}

public class MintsoftNameValue
{
    public string Name { get; set; }
    public string Value { get; set; }
}

public class MintsoftAddress
{
    public string Title { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string CompanyName { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string Address3 { get; set; }
    public string Town { get; set; }
    public string County { get; set; }
    public string PostCode { get; set; }
    public string Phone { get; set; }
    public string Mobile { get; set; }
    public string Email { get; set; }
    /// <summary>
    /// Country can be given as a nullable numeric id, as a string, or both; neither one is required
    /// by the type.
    /// </summary>
    public int? CountryId { get; set; }
    public string Country { get; set; }
}

public class MintsoftNewOrderResult
{
    public int OrderId { get; set; }
    public string OrderNumber { get; set; }
    /// <summary>
    /// Success and Message sit beside the created OrderId, so a result can report failure in
    /// Success and Message while OrderId stays 0.
    /// </summary>
    public bool Success { get; set; }
    public int OrderStatusId { get; set; }
    public string OrderStatus { get; set; }
    public string Message { get; set; }
}

public class MintsoftWarehouse
{
    public int ID { get; set; }
    public string Name { get; set; }
    public string Code { get; set; }
    public bool Active { get; set; }
}

public class MintsoftChannel
{
    public int ID { get; set; }
    public string Name { get; set; }
    public bool Active { get; set; }
}

public class MintsoftCourierService
{
    public int ID { get; set; }
    public string Name { get; set; }
    public bool Active { get; set; }
}

public class MintsoftOrderStatus
{
    public int ID { get; set; }
    public string Name { get; set; }
    public string ExternalName { get; set; }
}

public class MintsoftCountry
{
    public int ID { get; set; }
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
}

public class MintsoftClient
{
    public int ID { get; set; }
    public string Name { get; set; }
    public string ShortName { get; set; }
}

public class MintsoftOrder
{
    public int ID { get; set; }
    public string OrderNumber { get; set; }
    public string ExternalOrderReference { get; set; }
    public int OrderStatusId { get; set; }
    /// <summary>
    /// Despatch date is nullable, so an order with no despatch date carries null here and the
    /// tracking strings may also be null.
    /// </summary>
    public DateTime? DespatchDate { get; set; }
    public string TrackingNumber { get; set; }
    public string TrackingUrl { get; set; }
    public string CourierServiceName { get; set; }
}

public class MintsoftStockLevel
{
    public string SKU { get; set; }
    /// <summary>
    /// One record pairs one SKU with one WarehouseId, carrying both a Level and a TotalStockLevel
    /// for it.
    /// </summary>
    public int WarehouseId { get; set; }
    public int Level { get; set; }
    public int TotalStockLevel { get; set; }
}
