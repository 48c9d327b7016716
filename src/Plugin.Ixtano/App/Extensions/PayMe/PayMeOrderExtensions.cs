/*
 * PayMe helpers that find PayMe payment types by name, build a receipt with fiscal codes from an
 * order and confirm a receipt's payment. ToDetail is also the source of the Click fiscal items, so
 * changes to its lines or prices affect both systems. It skips deleted items and items that are
 * not product lines. It throws on the first product without an IKPU or package code.
 */
using System.Collections.Generic;
using System.Linq;
using Clients.PayMe.Enums;
using Clients.PayMe.Models;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Processors.PayMe;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.Ixtano.App.Extensions.PayMe
{
    public static class PayMeOrderExtensions
    {
        public static List<IPaymentType> GetPayMeCallCenterPaymentTypes(this IOperationService operations) =>
            operations.GetPaymentTypesNamed(PayMeCallCenterPaymentProcessor.PaymentNames);

        public static IPaymentType GetPayMePaymentType(this IOperationService operations) =>
            operations.GetPaymentTypesNamed(PayMePaymentProcessor.PaymentNames).FirstOrDefault();

        /// <summary>
        /// Детализация чека PayMe с ИКПУ и кодами упаковки
        /// </summary>
        public static Receipt ToDetail(this IOrder order, ReceiptType receiptType) => new Receipt
        {
            ReceiptType = receiptType,
            Items = order.Items
                .Where(item => !item.Deleted)
                .OfType<IOrderProductItem>()
                .Select(item =>
                {
                    // One product without fiscal data makes the whole receipt fail; no item is
                    // skipped silently.
                    var product = item.Product.GetFiscalProduct();
                    // Price is ResultSum divided by Amount, converted to tiins. For example,
                    // 30000.00 for 3 units gives 10000.00, which is 1000000 tiins. A zero Amount
                    // throws DivideByZeroException. VatPercent is truncated, so 12.5 becomes 12,
                    // and a missing tax becomes 0.
                    return new ReceiptItem
                    {
                        Title = product.Name ?? item.Product.Name,
                        Price = (item.ResultSum / item.Amount).ToTiins(),
                        Count = item.Amount,
                        Code = product.Ikpu,
                        PackageCode = product.PackageCode,
                        VatPercent = (int)(item.Product.TaxPercent ?? 0)
                    };
                })
                .ToList()
        };

        /// <summary>
        /// Проверить оплату чека; оплаченный сохраняется в заказе по id типа оплаты
        /// </summary>
        public static bool CheckPayMePay(this IPaymentItem paymentItem, IOrder order, string receiptId)
        {
            // A null response, data or result counts as unpaid, as does any state other than Paid.
            if (PluginContext.ReceiptClient.CheckReceipt(receiptId)?.Data?.Result?.State != State.Paid)
                return false;

            order.SetExternalData(paymentItem.Type.Id.ToString(), new PayMePaymentCustomData { ReceiptId = receiptId });
            return true;
        }
    }
}
