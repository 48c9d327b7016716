/*
 * Contracts for the product nomenclature lookup, with single and batch GetProduct plus Start and
 * Stop, and for the plugin's payment waiting times in minutes.
 */
using System;
using System.Collections.Generic;
using Clients.Ixtano.Models;

namespace Plugin.Ixtano.App.Interfaces
{
    public interface INomenclatureService
    {
        ProductDto GetProduct(Guid productId);
        List<ProductDto> GetProduct(List<Guid> productIds);
        void Start();
        void Stop();
    }

    public interface IIxtanoPluginConfig
    {
        int WaitingForPaymentInMinutes { get; }
        int DeliveryWaitingForPaymentInMinutes { get; }
    }
}
