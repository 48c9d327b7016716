/*
 * Turns a front-end delivery order into the request bodies for registering a payment and for
 * refunding it. ToRegisterBody walks the order's non-deleted root items and sends each, by its
 * runtime type, to a mapper for products, compound items or services. Each mapper builds receipt
 * lines through ProductToReceiptItem. The resulting list then loses null and zero-priced lines,
 * gets the spread certPaymentSum corrected for rounding, and is stamped with the organization's
 * Inn. ToRefundBody rebuilds that register body from the same order and copies its cart, so a
 * refund reflects the order as it stands when called.
 */
using Clients.Uzum.Models;
using Plugin.Ixtano.App.Exceptions;
using Plugin.Ixtano.App.Extensions.Order;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.Ixtano.App.Extensions.Uzum
{
    public static class UzumOrderExtensions
    {
        /// <summary>
        /// Calls ToRegisterBody afresh rather than reusing a stored registration, so the refund
        /// amount, total and lines follow the order's current items. Any FiscalizationException
        /// from that mapping propagates to the caller.
        /// </summary>
        public static RefundBody ToRefundBody(this IDeliveryOrder order, string transactionId)
        {
            var mainOrder = order.ToRegisterBody();

            // Each refund line keeps only the product id, quantity and receipt parameters of the
            // matching registered line, in the same order.
            var refundItems = mainOrder.MerchantParams
                .Cart
                .Items
                .Select(x => new RefundItem
                {
                    ProductId = x.ProductId,
                    Quantity = x.Quantity,
                    ReceiptParams = x.ReceiptParams
                })
                .ToList();

            return new RefundBody
            {
                TransactionId = transactionId,
                Amount = mainOrder.Amount,
                Cart = new RefundCart()
                {
                    Total = mainOrder.MerchantParams.Cart.Total,
                    Items = refundItems
                }
            };
        }

        public static RegisterBody ToRegisterBody(this IDeliveryOrder order)
        {
            // Amount paid by the payment type that GetAmountPaymentType selects. Each receipt line
            // gets a share of it as a voucher, and the shares are later corrected to add up
            // exactly.
            var certPaymentSum = order.GetAmountPaymentType(null, "#");

            // Deleted modifiers come back as null from ModifierItemToUzumItem and are dropped
            // here. Lines with a UnitPrice of zero or less are also excluded from the receipt.
            var items = order.Items
                .Where(item => !item.Deleted)
                .SelectMany(item => RootItemToUzumItem(item, certPaymentSum, order.FullSum))
                .Where(item => item != null)
                .Where(item => item.UnitPrice > 0)
                .ToList();

            // Must run after the null and zero-price filters, so the rounding correction lands on
            // a line that is actually sent.
            DeductionCertificateFromOrder(ref items, certPaymentSum.ToTiins());

            var tin = PluginContext
                .OrganizationClient
                .GetOrganization()
                .Inn;

            // Every line carries the same organization Inn, read once per call.
            items.ForEach(item => { item.ReceiptParams.Tin = tin; });

            // The configured wait is in minutes and is floored at 600 seconds. For example, 5
            // minutes gives 300 seconds, which is raised to 600, while 15 minutes stays at 900.
            var waitingForPaymentInSeconds = PluginContext.IxtanoPluginConfig.WaitingForPaymentInMinutes * 60;

            if (waitingForPaymentInSeconds < 600)
            {
                waitingForPaymentInSeconds = 600;
            }

            // The total is order.ResultSum, but voucher shares were proportioned against
            // order.FullSum.
            return new RegisterBody(
                order.Client.Id.ToString(),
                order.Phone,
                order.Id.ToString(),
                order.Number.ToString(),
                order.ResultSum.ToTiins(),
                waitingForPaymentInSeconds,
                items);
        }

        #region Private Method's

        /// <summary>
        /// Builds one receipt line from a product or service id. Both NomenclatureService and
        /// Operations are queried for the same id. A FiscalizationException is rethrown unchanged,
        /// and any other exception is logged and wrapped. That includes a zero amount, which
        /// divides by zero in the discount calculation.
        /// </summary>
        private static RegisterItem ProductToReceiptItem(Guid productId,
           decimal price,
           decimal resultSum,
           decimal? taxPercent,
           decimal amount,
           decimal certPaymentSum,
           decimal orderSum)
        {
            try
            {
                var product = PluginContext.NomenclatureService.GetProduct(productId);
                var productNf = PluginContext.Operations.GetProductById(productId);

                // When the nomenclature data is missing, the error message takes its name from the
                // Operations product.
                if (product == null)
                {
                    throw new FiscalizationException($"Не удалось найти данные по товару {productNf.Name}.", productNf);
                }

                // A blank nomenclature name is filled from the Operations product, while a blank
                // Ikpu or PackageCode is fatal.
                if (string.IsNullOrWhiteSpace(product.Name))
                {
                    product.Name = productNf.Name;
                }

                if (string.IsNullOrWhiteSpace(product.Ikpu))
                {
                    throw new FiscalizationException($"Не удалось найти ИКПУ по товару {productNf.Name}.", productNf);
                }

                if (string.IsNullOrWhiteSpace(product.PackageCode))
                {
                    throw new FiscalizationException($"Не удалось найти код упаковки по товару {productNf.Name}.", productNf);
                }

                var vat = taxPercent.HasValue ? taxPercent.Value.TryToUInt32Parse() : 0;

                // Per-unit reduction times 100. For example, price 10, resultSum 16 and amount 2
                // give 10 - 8 = 2, so the discount is 200.
                var discount = ((price - (resultSum / amount)) * 100m).TryToUInt32Parse();

                var registerItem = new RegisterItem()
                {
                    Title = product.Name,
                    ProductId = productNf.Id.ToString(),
                    Quantity = amount,
                    UnitPrice = price.ToTiins().TryToUInt32Parse(),
                    Total = (amount * price).ToTiins(),
                    ReceiptParams = new ReceiptParams()
                    {
                        Spic = product.Ikpu,
                        PackageCode = product.PackageCode,
                        VatPercent = vat,
                        Discount = null,
                        Voucher = null
                    }
                };

                // Discount stays null unless positive, so marked-up lines carry no discount field.
                if (discount > 0)
                {
                    registerItem.ReceiptParams.Discount = discount;
                }

                if (certPaymentSum > 0)
                {
                    var productSum = price * amount;

                    // Share proportional to the list value price × amount. For example,
                    // certPaymentSum 50, a line worth 20 and orderSum 200 give 5 before ToTiins.
                    registerItem.ReceiptParams.Voucher = (certPaymentSum * (productSum / orderSum)).ToTiins();
                }
                
                return registerItem;
            }
            catch (FiscalizationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);

                throw new FiscalizationException(ex.Message, null);
            }
        }

        /// <summary>
        /// Rounding of each line's share can make the vouchers differ from the converted
        /// certPaymentSum. The difference is pushed onto the last line with a positive voucher. For
        /// example, a target of 1000 against vouchers 333, 333 and 333 (sum 999) turns the last one
        /// into 334.
        /// </summary>
        private static void DeductionCertificateFromOrder(ref List<RegisterItem> items, int amountCert)
        {
            var vouchersSum = items
                  .Select(x => x.ReceiptParams)
                  .Where(item => item?.Voucher is { })
                  .Sum(item => item.Voucher);

            // Equal sums leave the list untouched, which also covers the case where certPaymentSum
            // is zero and no voucher was set.
            if (amountCert != vouchersSum)
            {
                var lastVoucherParams = items.FindLast(item => item.ReceiptParams.Voucher > 0)
                   .ReceiptParams;

                lastVoucherParams.Voucher -= vouchersSum - amountCert;
            }
        }

        private static RegisterItem ModifierItemToUzumItem(IOrderModifierItem item, decimal certPaymentSum, decimal orderSum)
        {
            // Deleted modifiers yield null rather than being skipped, and ToRegisterBody filters
            // them out.
            if (item.Deleted)
            {
                return null;
            }

            return ProductToReceiptItem(item.Product.Id,
                item.Product.Price,
                item.ResultSum,
                item.Product.TaxPercent,
                item.Amount,
                certPaymentSum,
                orderSum);
        }

        private static IEnumerable<RegisterItem> ProductItemToUzumItem(IOrderProductItem productItem, decimal certPaymentSum, decimal orderSum)
        {
            // This Select is lazy, so modifier lines are built, and can throw, only when
            // ToRegisterBody enumerates the result with ToList.
            var modifierItems = productItem.AssignedModifiers
                .Select(item => ModifierItemToUzumItem(item, certPaymentSum, orderSum));

            var productItemToReceipt = new List<RegisterItem>()
            {
                ProductToReceiptItem(productItem.Product.Id,
                    productItem.Product.Price,
                    productItem.ResultSum,
                    productItem.Product.TaxPercent,
                    productItem.Amount,
                    certPaymentSum,
                    orderSum)
            };

            // Union places the product line first, then its modifiers, and drops any that the
            // default equality comparer considers equal.
            return productItemToReceipt
                .Union(modifierItems)
                .AsEnumerable();
        }

        /// <summary>
        /// Primary and secondary components are each mapped with the compound item's Amount and
        /// followed by their own modifiers. Common modifiers come last.
        /// </summary>
        private static IEnumerable<RegisterItem> CompoundItemToUzumItem(IOrderCompoundItem compoundItem, decimal certPaymentSum, decimal orderSum)
        {
            IEnumerable<RegisterItem> result = new List<RegisterItem>();

            if (compoundItem.PrimaryComponent is { })
            {
                result = result
                    .Append(
                        ProductToReceiptItem(
                            compoundItem.PrimaryComponent.Product.Id,
                            compoundItem.PrimaryComponent.Price,
                            compoundItem.PrimaryComponent.ResultSum,
                            compoundItem.PrimaryComponent.Product.TaxPercent,
                            compoundItem.Amount, certPaymentSum,
                            orderSum
                        )
                    )
                    .Union(
                        compoundItem.PrimaryComponent.Modifiers
                            .Select(item => ModifierItemToUzumItem(item, certPaymentSum, orderSum))
                    );
            }

            if (compoundItem.SecondaryComponent is { })
            {
                result = result
                    .Append(
                        ProductToReceiptItem(
                            compoundItem.SecondaryComponent.Product.Id,
                            compoundItem.SecondaryComponent.Price,
                            compoundItem.SecondaryComponent.ResultSum,
                            compoundItem.SecondaryComponent.Product.TaxPercent,
                            compoundItem.Amount,
                            certPaymentSum,
                            orderSum
                        )
                    )
                    .Union(
                        compoundItem.SecondaryComponent.Modifiers
                            .Select(item => ModifierItemToUzumItem(item, certPaymentSum, orderSum))
                    );
            }

            // Common modifiers are only added when the collection is present. Like other modifier
            // lines, they are produced lazily.
            if (compoundItem.CommonModifiers is { })
            {
                result = result.Union(
                    compoundItem.CommonModifiers.Select(item => ModifierItemToUzumItem(item, certPaymentSum, orderSum)));
            }

            return result;
        }

        private static IEnumerable<RegisterItem> ServiceItemToUzumItem(IOrderServiceItem serviceItem, decimal certPaymentSum, decimal orderSum)
        {
            // A service is always billed as quantity 1. Its discount is therefore the plain
            // difference between Service.Price and ResultSum, times 100.
            return new List<RegisterItem>()
            {
                ProductToReceiptItem(
                    serviceItem.Service.Id,
                    serviceItem.Service.Price,
                    serviceItem.ResultSum,
                    serviceItem.Service.TaxPercent,
                    1,
                    certPaymentSum,
                    orderSum)
            };
        }

        /// <summary>
        /// Dispatches on the runtime item type. Product, compound and service items are checked in
        /// that order, and the first match wins.
        /// </summary>
        private static IEnumerable<RegisterItem> RootItemToUzumItem(IOrderRootItem orderItem, decimal certPaymentSum, decimal orderSum)
        {
            try
            {
                if (orderItem is IOrderProductItem productItem)
                {
                    return ProductItemToUzumItem(productItem, certPaymentSum, orderSum);
                }

                if (orderItem is IOrderCompoundItem compoundItem)
                {
                    return CompoundItemToUzumItem(compoundItem, certPaymentSum, orderSum);
                }

                if (orderItem is IOrderServiceItem serviceItem)
                {
                    return ServiceItemToUzumItem(serviceItem, certPaymentSum, orderSum);
                }

                // Other root item types only log a warning and add nothing to the receipt, so
                // their cost is absent from the lines while still counted in the order sums.
                Log.Warning("Был обнаружен необработанный наследник IOrderRootItem: {Type}", orderItem.GetType());

                return Enumerable.Empty<RegisterItem>();
            }
            catch (FiscalizationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Only errors raised while the mapping runs here are caught. Failures in lazily
                // mapped modifiers surface later, already wrapped by ProductToReceiptItem.
                Log.Error(ex, ex.Message);

                throw new FiscalizationException(ex.Message, null);
            }
        }

        #endregion
    }
}
