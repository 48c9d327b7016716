using System;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;

namespace Plugin.Ixtano.App.Extensions
{
    public static class Extensions
    {
        public static string ToJson(this object value, Formatting formatting = Formatting.None) =>
            JsonConvert.SerializeObject(value, formatting);

        /// <summary>
        /// Сумма в тийинах
        /// </summary>
        public static int ToTiins(this decimal value) => (int)Math.Round(value * 100m);

        /// <summary>
        /// Целая часть неотрицательного числа, иначе 0
        /// </summary>
        public static uint TryToUInt32Parse(this decimal value) => value > 0 && value <= uint.MaxValue ? (uint)value : 0;

        /// <summary>
        /// Zero or negative values give 0.
        /// </summary>
        public static uint TryToUInt32Parse(this int value) => ((decimal)value).TryToUInt32Parse();
    }

    public static class PolicyExtension
    {
        /// <summary>
        /// With WaitingForPaymentInMinutes = 10 the policy retries 10 × 60 / 5 = 120 times, about
        /// ten minutes. With 0 it makes only the first check.
        /// </summary>
        private const int CheckIntervalInSeconds = 5;

        /// <summary>
        /// Повторять проверку оплаты, пока она не вернет true или не истечет время ожидания оплаты
        /// </summary>
        public static RetryPolicy<bool> GetRetryPolicy() =>
            Policy.HandleResult(false)
                .WaitAndRetry(PluginContext.IxtanoPluginConfig.WaitingForPaymentInMinutes * 60 / CheckIntervalInSeconds,
                    _ => TimeSpan.FromSeconds(CheckIntervalInSeconds));
    }
}
