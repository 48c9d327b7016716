/*
 * Order helpers shared across payment systems: summing payments, finding payment types by name,
 * wrappers over the iiko operations API that pass the plugin's stored credentials, JSON storage of
 * plugin data on the order, and validation of a product's fiscal codes. Some helpers use the
 * operations argument and others use PluginContext.Operations directly. External data is
 * serialized to JSON on write and deserialized into the requested type on read, so the stored
 * shape must match that type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.Ixtano.Models;
using Newtonsoft.Json;
using Plugin.Ixtano.App.Exceptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.Ixtano.App.Extensions.Order
{
    public static class OrderExtensions
    {
        /// <summary>
        /// Сумма оплат заказа данного типа, а без типа - оплат, чей тип начинается с префикса ("#" - сертификаты)
        /// </summary>
        public static decimal GetAmountPaymentType(this IOrder order, IPaymentType paymentType = null, string prefix = "#") =>
            order.Payments
                .Where(item => paymentType != null ? item.Type.Id == paymentType.Id : item.Type.Name.StartsWith(prefix))
                .Sum(item => item.Sum);

        /// <summary>
        /// Типы оплат с данными названиями
        /// </summary>
        public static List<IPaymentType> GetPaymentTypesNamed(this IOperationService operations, string[] names) =>
            operations.GetPaymentTypes().Where(type => names.Contains(type.Name)).ToList();

        /// <summary>
        /// Casts to IDeliveryOrder, so passing a non-delivery order throws InvalidCastException.
        /// </summary>
        public static void SetDeliveryProblem(this IOrder order, IOperationService operations, string problem) =>
            operations.ChangeDeliveryProblem((IDeliveryOrder)order, problem, PluginContext.Credentials);

        /// <summary>
        /// Moves the expected delivery time earlier by the given span. For example, 14:30 minus 10
        /// minutes gives 14:20.
        /// </summary>
        public static void SubtractExpectedDeliveryTime(this IDeliveryOrder order, TimeSpan time) =>
            PluginContext.Operations.ChangeDeliveryExpectedTime(order, order.ExpectedDeliverTime - time, PluginContext.Credentials);

        public static void DoCooking(this IOrder order, IOperationService operations) =>
            operations.PrintOrderItems(order, PluginContext.Credentials);

        public static void DoKitchenScreenCooking(this IOrder order, IOperationService operations) =>
            operations.StartCookingOnKitchenScreen(order, PluginContext.Credentials);

        /// <summary>
        /// Re-reads the order by id to get its latest state from the front.
        /// </summary>
        public static IOrder GetCurrentVersion(this IOrder order) => PluginContext.Operations.GetOrderById(order.Id);

        public static bool IsHostTerminalMain(this IOperationService operations, IOrder order) => operations.GetHostTerminal().IsMain;

        public static T GetExternalData<T>(this IOrder order, string key) where T : class
        {
            var value = PluginContext.Operations.TryGetOrderExternalDataByKey(order, key);
            // When nothing is stored under the key, the method returns null without deserializing.
            return value == null ? null : JsonConvert.DeserializeObject<T>(value);
        }

        /// <summary>
        /// Serializes to compact JSON via ToJson. GetExternalData reads it back with the same key.
        /// </summary>
        public static void SetExternalData(this IOrder order, string key, object data) =>
            PluginContext.Operations.AddOrderExternalData(order, key, data.ToJson(), PluginContext.Credentials);

        /// <summary>
        /// ИКПУ и код упаковки товара из номенклатуры Ixtano
        /// </summary>
        public static ProductDto GetFiscalProduct(this IProduct productNf)
        {
            // Looks up the product by iiko product id. A missing entry, a blank IKPU or a blank
            // package code each throw FiscalizationException, so a returned product has both codes
            // set.
            var product = PluginContext.NomenclatureService.GetProduct(productNf.Id)
                ?? throw new FiscalizationException($"Не удалось найти данные по товару {productNf.Name}.", productNf);

            // A whitespace-only code counts as missing.
            if (string.IsNullOrWhiteSpace(product.Ikpu))
                throw new FiscalizationException($"Не удалось найти ИКПУ по товару {productNf.Name}.", productNf);

            if (string.IsNullOrWhiteSpace(product.PackageCode))
                throw new FiscalizationException($"Не удалось найти код упаковки по товару {productNf.Name}.", productNf);

            return product;
        }
    }
}
