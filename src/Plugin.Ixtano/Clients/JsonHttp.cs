/*
 * Sends one JSON request with WebClient and deserializes the reply into T; the caller's naming
 * strategy applies both to the request and to the reply.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Clients
{
    /// <summary>
    /// JSON по HTTP для клиентов сервисов
    /// </summary>
    public static class JsonHttp
    {
        public static T Send<T>(string method, string url, object body, NamingStrategy naming, params (string Name, string Value)[] headers)
        {
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver { NamingStrategy = naming },
                NullValueHandling = NullValueHandling.Ignore
            };
            using var web = new WebClient { Encoding = Encoding.UTF8 };
            web.Headers[HttpRequestHeader.ContentType] = "application/json";
            foreach (var header in headers)
                web.Headers[header.Name] = header.Value;
            // GET downloads without a body, and any other verb uploads the serialized body with
            // that verb. Null properties are left out of the request and null values in the reply
            // are skipped. A non-success HTTP status surfaces as a WebException from WebClient.
            var response = method == "GET"
                ? web.DownloadString(url)
                : web.UploadString(url, method, JsonConvert.SerializeObject(body, settings));
            return JsonConvert.DeserializeObject<T>(response, settings);
        }
    }
}
