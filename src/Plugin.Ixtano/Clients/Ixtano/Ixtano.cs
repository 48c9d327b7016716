/*
 * Models and client for the Ixtano menu and organization services. They return products with their
 * Ikpu and package codes, looked up all at once, by one id or by a list of ids, and the
 * organization's Inn. Menu and organization calls use separate base URLs and tokens from
 * IIxtanoConfig. Every request carries the configured terminal id as a query parameter and a
 * bearer token, and uses camelCase JSON through JsonHttp.
 */
using System;
using System.Collections.Generic;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using Newtonsoft.Json.Serialization;

namespace Clients.Ixtano.Models
{
    public class ProductDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Ikpu { get; set; }
        public string PackageCode { get; set; }
    }

    public class OrganizationDto
    {
        public string Inn { get; set; }
    }
}

namespace Clients.Ixtano.Interfaces
{
    public interface IIxtanoConfig
    {
        string MenuUrl { get; }
        string MenuToken { get; }
        string OrganizationUrl { get; }
        string OrganizationToken { get; }
        string TerminalId { get; }
    }

    public interface IMenuItemsClient
    {
        IEnumerable<ProductDto> GetMenuItems();
        ProductDto GetProduct(Guid productId);
        IEnumerable<ProductDto> GetProduct(List<Guid> productIds);
    }

    public interface IOrganizationClient
    {
        OrganizationDto GetOrganization();
    }
}

namespace Clients.Ixtano
{
    /// <summary>
    /// Клиент меню Ixtano (ИКПУ и коды упаковки) и организации (ИНН)
    /// </summary>
    public class IxtanoClient : IMenuItemsClient, IOrganizationClient
    {
        private readonly IIxtanoConfig _config;

        public IxtanoClient(IIxtanoConfig config) => _config = config;

        public IEnumerable<ProductDto> GetMenuItems() => Send<List<ProductDto>>("GET", _config.MenuUrl, "menu-items", _config.MenuToken);

        public ProductDto GetProduct(Guid productId) => Send<ProductDto>("GET", _config.MenuUrl, $"menu-items/{productId}", _config.MenuToken);

        /// <summary>
        /// The id list itself is the POST body, serialized as a JSON array of GUID strings.
        /// </summary>
        public IEnumerable<ProductDto> GetProduct(List<Guid> productIds) =>
            Send<List<ProductDto>>("POST", _config.MenuUrl, "menu-items/search", _config.MenuToken, productIds);

        public OrganizationDto GetOrganization() => Send<OrganizationDto>("GET", _config.OrganizationUrl, "organization", _config.OrganizationToken);

        /// <summary>
        /// The URL is the base, a slash, the path, then ?terminalId= and the id, e.g. the menu base
        /// followed by menu-items/{id}?terminalId=; a path must not carry its own query string,
        /// since one is appended.
        /// </summary>
        private T Send<T>(string method, string url, string path, string token, object body = null) =>
            JsonHttp.Send<T>(method, $"{url}/{path}?terminalId={_config.TerminalId}", body, new CamelCaseNamingStrategy(),
                ("Authorization", "Bearer " + token));
    }
}
