/*
 * Holds all plugin settings in one JSON-serialized object that also implements the client
 * configuration interfaces. Load reads the file if it exists and otherwise starts from defaults,
 * and in both cases it records the path. Save writes the current values back to that path as
 * indented JSON. Explicit interface members map the shared names Server and TerminalId to
 * system-specific properties, so PayMe, Click and Uzum each keep their own server. UzumTerminalId
 * is kept apart from the public TerminalId.
 */
using System.IO;
using Clients.Click.Interfaces;
using Clients.Ixtano.Interfaces;
using Clients.PayMe.Interfaces;
using Clients.Uzum.Interfaces;
using Newtonsoft.Json;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Interfaces;

namespace Plugin.Ixtano.App.Models
{
    /// <summary>
    /// Настройки плагина: один файл в папке конфигураций iiko
    /// </summary>
    public class Settings : IPayMeConfig, IClickConfig, IUzumConfig, IIxtanoConfig, IIxtanoPluginConfig
    {
        /// <summary>
        /// Excluded from JSON so the path is not written into the file. Load sets it after
        /// deserializing.
        /// </summary>
        [JsonIgnore]
        public string FilePath { get; private set; }
        public string PayMeServer { get; set; }
        public string CashboxId { get; set; }
        public string Key { get; set; }
        public string ClickServer { get; set; }
        public string ServiceId { get; set; }
        public string MerchantId { get; set; }
        public string SecretKey { get; set; }
        public string MerchantUserId { get; set; }
        public string UzumServer { get; set; }
        public string ApiKey { get; set; }
        public string UzumTerminalId { get; set; }
        public string MenuUrl { get; set; }
        public string MenuToken { get; set; }
        public string OrganizationUrl { get; set; }
        public string OrganizationToken { get; set; }
        public string TerminalId { get; set; }
        /// <summary>
        /// The default of 10 stays in effect when the file is missing or the property is absent
        /// from it.
        /// </summary>
        public int WaitingForPaymentInMinutes { get; set; } = 10;
        public int DeliveryWaitingForPaymentInMinutes { get; set; }

        string IPayMeConfig.Server => PayMeServer;
        string IClickConfig.Server => ClickServer;
        string IUzumConfig.Server => UzumServer;
        string IUzumConfig.TerminalId => UzumTerminalId;

        public static Settings Load(string filePath)
        {
            var settings = File.Exists(filePath) ? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(filePath)) : new Settings();
            settings.FilePath = filePath;
            return settings;
        }

        public void Save() => File.WriteAllText(FilePath, this.ToJson(Formatting.Indented));
    }
}
