/*
 * Keeps the menu's product list available for lookups by holding it in an in-memory cache and in a
 * JSON file in the plugin's configs directory, both under the same key. Start loads the file into
 * the cache when it is under six hours old; otherwise it begins a download from the menu-items
 * client. It then subscribes to an hourly timer that downloads again when the last download is
 * over six hours old, and otherwise re-reads the file into the cache. Downloads run on a
 * background task that retries every minute until one succeeds, then write the file, record the
 * time and fill the cache. GetProduct reads the cache and falls back to the client, and Stop
 * clears the cache entry and ends the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using LazyCache;
using Newtonsoft.Json;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Interfaces;
using Plugin.Ixtano.App.Models;
using Polly;
using Resto.Front.Api;
using Serilog;
using Formatting = Newtonsoft.Json.Formatting;

namespace Plugin.Ixtano.App.Services
{
    public class NomenclatureService : INomenclatureService
    {
        private readonly string _fileNomenclature;
        private readonly ILogger _logger;
        private readonly IAppCache _cache;
        private readonly IMenuItemsClient _menuItemsClient;
        /// <summary>
        /// Serves as both the cache key and the file name combined with the configs directory in
        /// the constructor.
        /// </summary>
        private readonly string _nomenclatureKey = "Nomenclature.dat";
        /// <summary>
        /// Holds the timer subscription. Once Stop disposes it, Rx disposes anything added later
        /// straight away, so calling Start after Stop does not re-arm the timer.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();
        /// <summary>
        /// Each Subscribe starts its own timer, whose first tick comes one hour after subscribing.
        /// </summary>
        private readonly IObservable<long> _interval = Observable.Interval(TimeSpan.FromHours(1));

        /// <summary>
        /// Time of the last successful download, or of the file loaded in Start. Until one of those
        /// happens it stays at its default minimum value, which makes the hourly tick treat the
        /// data as stale. It is written by the download task and read by the timer callback.
        /// </summary>
        private DateTimeOffset _lastUpdateNomenclature;

        public NomenclatureService(ILogger logger, IAppCache cache, IMenuItemsClient menuItemsClient, IPluginIntegrationService pluginIntegrationService)
        {
            _logger = logger;
            _cache = cache;
            _menuItemsClient = menuItemsClient;
            _fileNomenclature = Path.Combine(pluginIntegrationService.GetConfigsDirectoryPath(), _nomenclatureKey);
        }

        /// <summary>
        /// Looks in the cached list first. A miss, or no cached data at all, falls back to a single
        /// remote lookup through the menu-items client.
        /// </summary>
        public ProductDto GetProduct(Guid productId)
        {
            var nomenclature = _cache.Get<NomenclatureData>(_nomenclatureKey);

            var product = nomenclature?.Data.FirstOrDefault(entity => entity.Id == productId);

            product ??= _menuItemsClient.GetProduct(productId);

            return product;
        }

        /// <summary>
        /// Unlike the single-id overload, the client is used only when nothing is cached. With
        /// cached data the result holds just the cached matches: for ids A and C with only A
        /// cached, the list contains A alone, and it is empty when none match.
        /// </summary>
        public List<ProductDto> GetProduct(List<Guid> productIds)
        {
            var nomenclature = _cache.Get<NomenclatureData>(_nomenclatureKey);

            var product = nomenclature?.Data.Where(entity => productIds.Contains(entity.Id)).ToList();

            product ??= _menuItemsClient.GetProduct(productIds).ToList();

            return product;
        }

        /// <summary>
        /// Re-reads the saved file into the cache without touching _lastUpdateNomenclature. Returns
        /// false when the file is missing, and logs and returns false when reading or parsing
        /// throws.
        /// </summary>
        private bool LocalUpdateNomenclature()
        {
            try
            {
                if (!File.Exists(_fileNomenclature))
                    return false;

                using (var stream = new FileStream(_fileNomenclature, FileMode.Open))
                {
                    using (TextReader reader = new StreamReader(stream))
                    {
                        var nomenclature = JsonConvert.DeserializeObject<NomenclatureData>(reader.ReadToEnd());
                        _cache.Add(_nomenclatureKey, nomenclature);
                        reader.Close();
                    }

                    stream.Close();
                }

                return true;
            }
            catch (Exception exception)
            {
                _logger.Information(exception, "[{Service}] Method {Method} end working with exception: {EmMessage}",
                    nameof(NomenclatureService), nameof(LocalUpdateNomenclature), exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Queues the download and returns false without waiting for it. The catch here sees only
        /// failures to queue the task; errors inside the task are handled by the retry policy.
        /// </summary>
        public bool UpdateNomenclature()
        {
            try
            {
                Task.Run(() =>
                {
                    // Any exception from fetching or writing is logged and retried after one
                    // minute, with no limit on attempts, so the task keeps running until a fetch
                    // and a write both succeed.
                    NomenclatureData nomenclature = Policy
                        .Handle<Exception>()
                        .WaitAndRetryForever(_ => TimeSpan.FromMinutes(1),
                            (exception, _) =>
                            {
                                _logger?.Information(exception,
                                    "[{Service}] Get or write nomenclature data is failed: {ExMessage}",
                                    nameof(NomenclatureService), exception.Message);
                            })
                        .Execute(() =>
                        {
                            // UpdateAt is taken before the fetch, and it is the value that Start
                            // later compares against the six-hour limit.
                            var nomenclatureData = new NomenclatureData
                            {
                                UpdateAt = DateTimeOffset.Now,
                                Data = _menuItemsClient.GetMenuItems().ToList()
                            };
                            // FileMode.Create truncates the existing file, but the fetch has
                            // already run above, so a failed fetch leaves the previous file
                            // intact.
                            using var stream = new FileStream(_fileNomenclature, FileMode.Create);
                            using TextWriter tw = new StreamWriter(stream);
                            tw.WriteLine(nomenclatureData.ToJson(Formatting.Indented));
                            tw.Close();
                            stream.Close();
                            // Set only after the file is written, so a failed write leaves the
                            // hourly check seeing the older time.
                            _lastUpdateNomenclature = nomenclatureData.UpdateAt;
                            return nomenclatureData;
                        });

                    if (nomenclature != null)
                        _cache.Add(_nomenclatureKey, nomenclature);

                    return true;
                });
            }
            catch (Exception exception)
            {
                _logger.Information(exception, "[{Service}] Method {Method} end working with exception: {EmMessage}",
                    nameof(NomenclatureService), nameof(UpdateNomenclature), exception.Message);
            }

            return false;
        }

        public void Start()
        {
            // Any failure, including an unreadable file, is only logged. In that case the timer
            // subscription below is skipped too, because it follows the file handling in the same
            // try.
            try
            {
                if (File.Exists(_fileNomenclature))
                {
                    using (var stream = new FileStream(_fileNomenclature, FileMode.Open))
                    {
                        using (TextReader reader = new StreamReader(stream))
                        {
                            var nomenclature = JsonConvert.DeserializeObject<NomenclatureData>(reader.ReadToEnd());
                            // Example: a file written seven hours ago is stale and triggers a
                            // download, while one written five hours ago is loaded straight into
                            // the cache.
                            if (nomenclature.UpdateAt.AddHours(6) < DateTimeOffset.Now)
                            {
                                // The handles are closed before the download starts because the
                                // background task recreates the same file. This open handle, which
                                // does not share write access, could make its first write attempt
                                // fail.
                                reader.Close();
                                stream.Close();
                                UpdateNomenclature();
                            }
                            else
                            {
                                _cache.Add(_nomenclatureKey, nomenclature);
                                _lastUpdateNomenclature = nomenclature.UpdateAt;
                            }
                        }
                    }
                }
                else
                {
                    UpdateNomenclature();
                }

                _disposable.Add(_interval.Subscribe(_ =>
                {
                    _logger?.Information("[{Service}] Run update nomenclature, last update {UpdateAt}", nameof(NomenclatureService), _lastUpdateNomenclature);

                    // If more than six hours have passed since the last recorded download, a new
                    // one starts; otherwise the file is re-read into the cache.
                    if (_lastUpdateNomenclature.AddHours(6) < DateTimeOffset.Now)
                        UpdateNomenclature();
                    else
                        LocalUpdateNomenclature();
                }));

                _logger.Information("[{Service}] Start worker updater nomenclature", nameof(NomenclatureService));
            }
            catch (Exception exception)
            {
                _logger.Information(exception, "[{Service}] Start worker is failed: {ExMessage}", nameof(NomenclatureService), exception.Message);
            }
        }

        public void Stop()
        {
            // Removing the entry makes both GetProduct overloads go to the client until data is
            // cached again.
            _cache.Remove(_nomenclatureKey);
            _disposable?.Dispose();

            _logger.Information("[{Service}] Stop worker updater nomenclature", nameof(NomenclatureService));
        }
    }
}
