/*
 * Models and client for PayMe receipts: create a receipt for an order, send it by SMS, check its
 * state, cancel it and build its payment page URL. Every call is one POST to Server/api with a
 * method name, a params envelope and an X-Auth header of cashbox id and key. The reply is
 * deserialized with snake_case names and wrapped in Response, whose Data.Result holds the result
 * of the method.
 */
using System.Collections.Generic;
using Clients.PayMe.Enums;
using Clients.PayMe.Interfaces;
using Clients.PayMe.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Clients.PayMe.Enums
{
    public enum ReceiptType { Pay = 0, Refund = 1 }

    /// <summary>
    /// Newtonsoft reads and writes enums as numbers by default, so these values must match the
    /// codes the service uses.
    /// </summary>
    public enum State { Created = 0, Paid = 4, Cancelled = 50 }
}

namespace Clients.PayMe.Models
{
    public class Receipt
    {
        public ReceiptType ReceiptType { get; set; }
        public List<ReceiptItem> Items { get; set; }
    }

    public class ReceiptItem
    {
        public string Title { get; set; }
        public long Price { get; set; }
        public decimal Count { get; set; }
        public string Code { get; set; }
        public string PackageCode { get; set; }
        public int VatPercent { get; set; }
    }

    /// <summary>
    /// Only wraps the deserialized reply; JsonHttp actually reads RpcResponse, and Result stays
    /// null when the reply has no result field.
    /// </summary>
    public class Response<T>
    {
        public RpcResponse<T> Data { get; set; }
    }

    public class RpcResponse<T>
    {
        public T Result { get; set; }
    }

    public class ReceiptResult
    {
        public ReceiptInfo Receipt { get; set; }
    }

    public class ReceiptInfo
    {
        /// <summary>
        /// The explicit name overrides the snake_case strategy, which would otherwise map this
        /// property to "id".
        /// </summary>
        [JsonProperty("_id")]
        public string Id { get; set; }
        public State State { get; set; }
    }

    public class SuccessResult
    {
        public bool Success { get; set; }
    }

    public class StateResult
    {
        public State State { get; set; }
    }
}

namespace Clients.PayMe.Interfaces
{
    public interface IPayMeConfig
    {
        string Server { get; }
        string CashboxId { get; }
        string Key { get; }
    }

    public interface IReceiptClient
    {
        Response<ReceiptResult> CreateReceipt(string orderId, decimal amount, Receipt detail);
        Response<SuccessResult> SendSmsInvoice(string receiptId, string phone);
        Response<StateResult> CheckReceipt(string receiptId);
        Response<ReceiptResult> CancelReceipt(string receiptId);
        string GetPayUrl(string receiptId);
    }
}

namespace Clients.PayMe
{
    /// <summary>
    /// Клиент Subscribe API PayMe (чеки)
    /// </summary>
    public class ReceiptClient : IReceiptClient
    {
        private readonly IPayMeConfig _config;

        public ReceiptClient(IPayMeConfig config) => _config = config;

        /// <summary>
        /// The amount is sent in hundredths with the fraction cut off, e.g. 125.456 becomes 12545.6
        /// and then 12545.
        /// </summary>
        public Response<ReceiptResult> CreateReceipt(string orderId, decimal amount, Receipt detail) =>
            Call<ReceiptResult>("receipts.create", new { amount = (long)(amount * 100), account = new { order_id = orderId }, detail });

        public Response<SuccessResult> SendSmsInvoice(string receiptId, string phone) =>
            Call<SuccessResult>("receipts.send", new { id = receiptId, phone });

        public Response<StateResult> CheckReceipt(string receiptId) => Call<StateResult>("receipts.check", new { id = receiptId });

        public Response<ReceiptResult> CancelReceipt(string receiptId) => Call<ReceiptResult>("receipts.cancel", new { id = receiptId });

        public string GetPayUrl(string receiptId) => $"{_config.Server}/pay/{receiptId}";

        private Response<T> Call<T>(string method, object parameters) => new Response<T>
        {
            Data = JsonHttp.Send<RpcResponse<T>>("POST", _config.Server + "/api", new { method, @params = parameters },
                new SnakeCaseNamingStrategy(), ("X-Auth", $"{_config.CashboxId}:{_config.Key}"))
        };
    }
}
