/*
 * Click helpers that find Click payment types by name, turn an order into fiscal receipt lines and
 * confirm a payment through the merchant API. The fiscal lines come from the PayMe receipt detail,
 * so the same product lookup and FiscalizationException apply. Each line's price is the line
 * total: unit tiins times count, for example 1250 × 3 = 3750. A fractional result is truncated by
 * the long cast. A confirmed payment is stored as order external data keyed by payment type id,
 * and the fiscal data worker later reads it from there.
 */
using System.Collections.Generic;
using System.Linq;
using Clients.Click.Models;
using Clients.PayMe.Enums;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.PayMe;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Processors.Click;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.Ixtano.App.Extensions.Click
{
    public static class ClickOrderExtensions
    {
        /// <summary>
        /// Compared with PaymentStatus. Only this exact value counts as paid, and a null status
        /// response counts as unpaid.
        /// </summary>
        private const int PaidStatus = 2;

        public static List<IPaymentType> GetClickCallCenterPaymentTypes(this IOperationService operations) =>
            operations.GetPaymentTypesNamed(ClickCallCenterPaymentProcessor.PaymentNames);

        public static IPaymentType GetClickPaymentType(this IOperationService operations) =>
            operations.GetPaymentTypesNamed(ClickPaymentProcessor.PaymentNames).FirstOrDefault();

        /// <summary>
        /// Позиции чека заказа для фискализации в Click
        /// </summary>
        public static List<FiscalItem> ToFiscalItems(this IOrder order) =>
            order.ToDetail(ReceiptType.Pay).Items
                .Select(item => new FiscalItem
                {
                    Name = item.Title,
                    Spic = item.Code,
                    PackageCode = item.PackageCode,
                    Price = (long)(item.Price * item.Count),
                    Amount = item.Count,
                    VatPercent = item.VatPercent
                })
                .ToList();

        /// <summary>
        /// Проверить оплату в Click; оплаченный платеж сохраняется в заказе по id типа оплаты
        /// </summary>
        public static bool CheckClickPay(this IPaymentItem paymentItem, IOrder order, string merchantTransId)
        {
            var status = PluginContext.MerchantClient.GetPaymentStatus(merchantTransId);
            if (status?.PaymentStatus != PaidStatus)
                return false;

            // The key is the payment type id. A second payment of the same type on this order
            // writes under the same key.
            order.SetExternalData(paymentItem.Type.Id.ToString(),
                new ClickPaymentCustomData { MerchantTransId = merchantTransId, PaymentId = status.PaymentId });
            return true;
        }
    }
}
