/*
 * Sends an SMS through the Ixtano organization service by posting the phone and text with the
 * organization bearer token. Unlike IxtanoClient it adds no terminalId, and the reply is parsed
 * but discarded.
 */
using Clients.Ixtano.Interfaces;
using Clients.Notify.Interfaces;
using Newtonsoft.Json.Serialization;

namespace Clients.Notify.Interfaces
{
    public interface INotifyClient
    {
        void SendMessage(string phone, string text);
    }
}

namespace Clients.Notify
{
    /// <summary>
    /// Клиент СМС-уведомлений через сервис организации Ixtano
    /// </summary>
    public class NotifyClient : INotifyClient
    {
        private readonly IIxtanoConfig _config;

        public NotifyClient(IIxtanoConfig config) => _config = config;

        public void SendMessage(string phone, string text) =>
            JsonHttp.Send<object>("POST", $"{_config.OrganizationUrl}/notify/sms", new { phone, text }, new CamelCaseNamingStrategy(),
                ("Authorization", "Bearer " + _config.OrganizationToken));
    }
}
