/*
 * Collects every candidate for stock sync as StockItem rows from the two repositories. Non-deleted
 * products that manage stock are read by their own SKU, and non-deleted products that manage stock
 * by attributes are read once per combination SKU. Rows with a null or empty SKU are excluded.
 */
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Newtonsoft.Json;
using Nop.Core.Domain.Catalog;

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
    protected async Task<IList<StockItem>> GetProductsStockAsync()
    {
        // Const ints let the query compare the stored ManageInventoryMethodId column.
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

        // Product rows come before combination rows. Combination rows leave UseMultipleWarehouses
        // false and carry the combination's SKU and stock.
        return products.Concat(productAttributes).ToList();
    }

    #endregion
}
