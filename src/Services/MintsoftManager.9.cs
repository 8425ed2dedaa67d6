using MelveVo.Plugin.Misc.Mintsoft.Domain;
using MelveVo.Plugin.Misc.Mintsoft.Models;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Tracking;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Represents Mintsoft manager
/// </summary>
public partial class MintsoftManager
{
    #region Get products stock

    /// <summary>
    /// Get products stock
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the list of <see cref="StockItem"/>
    /// </returns>
    public async Task<IList<StockItem>> GetProductsStockAsync()
    {
        const int manageStockId = (int)ManageInventoryMethod.ManageStock;

        const int manageStockByAttributesId = (int)ManageInventoryMethod.ManageStockByAttributes;

        //select simple products
        var products = await _productRepository.Table
            .Where(product => !product.Deleted
                              && product.ManageInventoryMethodId == manageStockId
                              && product.Sku != null
                              && product.Sku != string.Empty)
            .Select(product => new StockItem
            {
                ProductId = product.Id,
                Sku = product.Sku,
                StockQuantity = product.StockQuantity,
                UseMultipleWarehouses = product.UseMultipleWarehouses,
                LimitedToStores = product.LimitedToStores,
            }).ToListAsync();

        //select products with attributes
        var productAttributes = await _productAttributeCombinationRepository.Table
            .Join(_productRepository.Table, pac => pac.ProductId, product => product.Id, (pac, product) => new { combination = pac, product })
            .Where(result => !result.product.Deleted
                             && result.product.ManageInventoryMethodId == manageStockByAttributesId
                             && result.combination.Sku != null
                             && result.combination.Sku != string.Empty)
            .Select(result => new StockItem
            {
                ProductId = result.product.Id,
                CombinationId = result.combination.Id,
                Sku = result.combination.Sku,
                StockQuantity = result.combination.StockQuantity,
                LimitedToStores = result.product.LimitedToStores
            }).ToListAsync();

        return products.Concat(productAttributes).ToList();
    }

    #endregion
}
