// Stand-in for the iiko Front API (Resto.Front.Api), which no registry serves: only the members Plugin.Ixtano calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
        public static ILicensingService Licensing { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IFrontPlugin : IDisposable { }

    /// <summary>iiko Front checks this module id against its licence before it creates the plugin.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }

    public interface ILicensingService { }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<IOrder> OrderChanged { get; }
        IObservable<string> ScreenChanged { get; }
    }

    /// <summary>A payment system: the host calls Pay when a cashier adds a payment of a type named in PaymentSystemNames.</summary>
    public interface IPaymentProcessor
    {
        string[] PaymentSystemNames { get; }
        void Pay(IOrder order, IPaymentItem paymentItem, IViewManager vm);
    }

    public interface ITerminal
    {
        bool IsMain { get; }
    }

    public interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders();
        IOrder GetOrderById(Guid orderId);
        IProduct GetProductById(Guid productId);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        ITerminal GetHostTerminal();
        ICredentials AuthenticateByPin(string pin);
        void AddErrorMessage(string message);
        void AddWarningMessage(string message);
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService operations)> edit);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(IOrder order, string key, string value, ICredentials credentials);
        void ChangeDeliveryProblem(IDeliveryOrder order, string problem, ICredentials credentials);
        void ChangeDeliveryExpectedTime(IDeliveryOrder order, DateTime expectedTime, ICredentials credentials);
        void PrintOrderItems(IOrder order, ICredentials credentials);
        void StartCookingOnKitchenScreen(IOrder order, ICredentials credentials);
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor);
        IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowErrorPopup(string message);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    /// <summary>Thrown by a payment system's Pay: the payment is not made.</summary>
    public class PaymentActionCancelledException : Exception { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        decimal Price { get; }
        decimal? TaxPercent { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum OrderItemStatus { Added, Deferred, Printed, CookingStarted }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        int Revision { get; }
        OrderStatus Status { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
    }

    public interface IClient
    {
        Guid Id { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        string Phone { get; }
        IClient Client { get; }
        DateTime ExpectedDeliverTime { get; }
        TimeSpan? Duration { get; }
        bool HasProblem { get; }
    }

    public interface IOrderRootItem
    {
        OrderItemStatus Status { get; }
        bool Deleted { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
    }
}
