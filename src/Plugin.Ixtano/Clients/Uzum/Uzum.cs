/*
 * Models and client for Uzum Checkout: register a payment with a cart, poll its status by
 * transaction id and refund it. Every call is a POST to Server/api/v1 with camelCase JSON plus
 * terminal id and API key headers. Each reply is read into Response, whose ErrorCode decides
 * success. RegisterBody builds the nested payment and cart structure from flat arguments, so
 * callers only supply the items.
 */
using System.Collections.Generic;
using System.Linq;
using Clients.Uzum.Base;
using Clients.Uzum.Interfaces;
using Clients.Uzum.Models;
using Newtonsoft.Json.Serialization;

namespace Clients.Uzum.Base
{
    public class Response<T>
    {
        public int ErrorCode { get; set; }
        /// <summary>
        /// A reply with no errorCode leaves it at 0, which also counts as success.
        /// </summary>
        public bool IsSuccess => ErrorCode == 0;
        public T Result { get; set; }
    }
}

namespace Clients.Uzum.Models
{
    public class RegisterResult
    {
        public string PaymentUrl { get; set; }
        public string TransactionId { get; set; }
    }

    public class StatusResult
    {
        /// <summary>COMPLETED - оплачен</summary>
        public string Status { get; set; }
    }

    public class PaymentParams
    {
        public string PhoneNumber { get; set; }
    }

    public class Cart
    {
        public List<RegisterItem> Items { get; set; }
        public long Total { get; set; }
    }

    public class MerchantParams
    {
        public Cart Cart { get; set; }
    }

    public class ReceiptParams
    {
        public string Spic { get; set; }
        public string PackageCode { get; set; }
        public uint VatPercent { get; set; }
        /// <summary>
        /// When Discount or Voucher is null it is left out of the request, because JsonHttp ignores
        /// null values.
        /// </summary>
        public uint? Discount { get; set; }
        public long? Voucher { get; set; }
        public string Tin { get; set; }
    }

    public class RegisterItem
    {
        public string Title { get; set; }
        public string ProductId { get; set; }
        public decimal Quantity { get; set; }
        public uint UnitPrice { get; set; }
        public long Total { get; set; }
        public ReceiptParams ReceiptParams { get; set; }
    }

    public class RegisterBody
    {
        /// <summary>
        /// The cart total is the sum of the item totals, e.g. items of 3000 and 4500 give 7500.
        /// Amount is passed separately and is not compared with that total. A null items list makes
        /// Sum throw.
        /// </summary>
        public RegisterBody(string clientId, string phoneNumber, string orderId, string orderNumber, int amount, int sessionTimeoutSecs, List<RegisterItem> items)
        {
            ClientId = clientId;
            PaymentParams = new PaymentParams { PhoneNumber = phoneNumber };
            OrderId = orderId;
            OrderNumber = orderNumber;
            Amount = amount;
            SessionTimeoutSecs = sessionTimeoutSecs;
            MerchantParams = new MerchantParams { Cart = new Cart { Items = items, Total = items.Sum(item => item.Total) } };
        }

        /// <summary>
        /// Get-only properties are still serialized, so these names form the request body, e.g.
        /// sessionTimeoutSecs and merchantParams.
        /// </summary>
        public string ClientId { get; }
        public PaymentParams PaymentParams { get; }
        public string OrderId { get; }
        public string OrderNumber { get; }
        public int Amount { get; }
        public int SessionTimeoutSecs { get; }
        public MerchantParams MerchantParams { get; }
    }

    public class RefundItem
    {
        public string ProductId { get; set; }
        public decimal Quantity { get; set; }
        public ReceiptParams ReceiptParams { get; set; }
    }

    public class RefundCart
    {
        public long Total { get; set; }
        public List<RefundItem> Items { get; set; }
    }

    public class RefundBody
    {
        public string TransactionId { get; set; }
        public int Amount { get; set; }
        public RefundCart Cart { get; set; }
    }
}

namespace Clients.Uzum.Interfaces
{
    public interface IUzumConfig
    {
        string Server { get; }
        string ApiKey { get; }
        string TerminalId { get; }
    }

    public interface IUzumPaymentClient
    {
        Response<RegisterResult> RegisterPayment(RegisterBody body);
        Response<StatusResult> GetOrderStatus(string transactionId);
        Response<object> RefundPayment(RefundBody body);
    }
}

namespace Clients.Uzum
{
    /// <summary>
    /// Клиент Uzum Checkout
    /// </summary>
    public class UzumPaymentClient : IUzumPaymentClient
    {
        private readonly IUzumConfig _config;

        public UzumPaymentClient(IUzumConfig config) => _config = config;

        public Response<RegisterResult> RegisterPayment(RegisterBody body) => Send<RegisterResult>("payment/register", body);

        /// <summary>
        /// The status is looked up by sending the transaction id in the orderId field.
        /// </summary>
        public Response<StatusResult> GetOrderStatus(string transactionId) => Send<StatusResult>("payment/getOrderStatus", new { orderId = transactionId });

        public Response<object> RefundPayment(RefundBody body) => Send<object>("acquiring/refund", body);

        private Response<T> Send<T>(string path, object body) =>
            JsonHttp.Send<Response<T>>("POST", $"{_config.Server}/api/v1/{path}", body, new CamelCaseNamingStrategy(),
                ("X-Terminal-Id", _config.TerminalId), ("X-API-Key", _config.ApiKey));
    }
}
