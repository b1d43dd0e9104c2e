/*
 * Wraps the endpoints of one remote service in blocking methods. Each method builds a request,
 * sends it and turns the response into a DTO, a flag or a default value. Every endpoint method
 * first calls GetClientRequest, which creates the shared HttpClient on first use and adds the
 * api-version query parameter. All but Ping and PostProvision then attach the x-api-key header
 * obtained from GetApiKey. All methods share the Errors list: a 500 response records a pause entry
 * for that endpoint, and a later call that finds the entry's count at MiddlewareErrorCountToReboot
 * raises RebootTerminal. Exceptions thrown while sending or parsing are logged as warnings and not
 * rethrown.
 */
using NLog;
using Service.Middleware.Event;
using Service.Middleware.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Service.Middleware
{
    /// <summary>
    /// Holds one base address and one key for all calls. An instance keeps mutable state across
    /// calls: the lazily built HttpClient and the Errors list. Each endpoint method reads and
    /// writes that list on the calling thread. A caller that polls several endpoints through one
    /// instance therefore sees their pauses and reboot counts side by side, one entry per endpoint
    /// name.
    /// </summary>
    public class MiddlewareClient
    {
        /// <summary>
        /// One NLog logger shared by every instance. Endpoint methods use it at three levels: Debug
        /// when a pause starts or is cleared, Error for unexpected status codes, and Warn for
        /// exceptions caught around a request.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private int thresholdErrorCountForReboot;
        /// <summary>
        /// Base address that always ends with a slash, because the constructor appends one when it
        /// is missing. GetClientRequest concatenates it directly with an action path that has no
        /// leading slash.
        /// </summary>
        private string uri;
        /// <summary>
        /// Key returned by GetApiKey. When it is null or empty, every method that needs a key
        /// builds its request but never sends it, and returns its default value.
        /// </summary>
        private string apiKey;

        /// <summary>
        /// Shared client that stays null until the first GetClientRequest call creates it. It is
        /// used whenever a caller passes a null httpClient, and it is the only client GetPromotions
        /// ever uses.
        /// </summary>
        private HttpClient client;

        /// <summary>
        /// Raised synchronously on the calling thread when a response is 401, in every method that
        /// has a 401 branch. Nothing is written to Errors in that case, so the next call to the
        /// same endpoint is not paused and tries again.
        /// </summary>
        public event EventHandler Unauthorized;
        /// <summary>
        /// Raised only from Reboot. That happens when a paused endpoint's window has passed and its
        /// error count equals MiddlewareErrorCountToReboot.
        /// </summary>
        public event EventHandler RebootTerminal;

        public int ThresholdErrorCountForReboot { get; set; }
        /// <summary>
        /// Pause entries keyed by ServerErrorName. The methods add an entry only when a lookup for
        /// that name found none, so they create at most one entry per endpoint. The list is read
        /// before each method's try block, so it must not be set to null: a null list makes the
        /// lookup throw straight to the caller.
        /// </summary>
        public List<ServerError> Errors { get; set; }
        /// <summary>
        /// Length of an endpoint's pause in minutes, counted from the ServerErrorStartTime of its
        /// entry. With 5, an entry stamped at 10:00 blocks calls until the clock is past 10:05.
        /// With the default 0, the next call after the 500 is already allowed.
        /// </summary>
        public int SendingThreadsPauseDuration { get; set; }
        /// <summary>
        /// Error count that triggers a reboot when a paused endpoint resumes. The comparison is
        /// exact equality, and stored entries start at 1, so the default 0 never triggers a reboot.
        /// A value of 1 reboots on the first resumed call after a single 500.
        /// </summary>
        public int MiddlewareErrorCountToReboot { get; set; }

        /// <summary>
        /// Pause entries are keyed with nameof on these fields. The key is therefore the field's
        /// identifier, such as "GET_PRODUCTS", and not its string value. Changing a value leaves
        /// the bookkeeping untouched, while renaming a field changes the key.
        /// </summary>
        public string GET_ADVERTISEMENTS = "GetAdvertisements";
        public string GET_DISPLAYOGRAMS = "GetDisplayograms";
        public string GET_HEARTBEAT = "Heartbeat";
        public string GET_FILE = "GetFile";
        public string GET_PING = "Ping";
        public string GET_NETWORK_USAGE = "GetNetworkUsage";
        public string GET_PRODUCTS = "GetProducts";
        public string GET_PLANOGRAMS = "GetPlanograms";
        public string GET_PRODUCT_IMAGE = "GetProductImage";
        public string GET_PRODUCT_IMAGES = "GetProductImages";
        public string GET_PROMOTIONS = "GetPromotions";
        public string GET_WEATHER = "GetWeather";

        /// <summary>
        /// Same nameof keying as above. POST_METADATA, for example, keys its entries as
        /// "POST_METADATA", even though its value reads "MetadataUpdate".
        /// </summary>
        public string POST_SALES = "PostSales";
        public string POST_RELOADS = "PostReloads";
        public string POST_CASH_COLLECTION = "PostCashCollection";
        public string POST_PROVISION = "PostProvision";
        public string POST_METADATA = "MetadataUpdate";
        public string POST_MESSAGES = "PostMessages";
        public string POST_EVENTS = "PostEvents";

        /// <summary>
        /// Stores the base address and key and starts with an empty error list. A null uri throws
        /// at EndsWith before any field is set. An address of "a/b" is stored as "a/b/", and one
        /// already ending in a slash is kept as is.
        /// </summary>
        public MiddlewareClient(string uri, string apiKey)
        {
            this.uri = uri;
            if (!uri.EndsWith("/")) this.uri += "/";
            this.apiKey = apiKey;

            Errors = new List<ServerError>();
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void DebugIgnoreSslCert()
        {
            // Development Note: when debugging, ignore SSL certificates!
            ServicePointManager.ServerCertificateValidationCallback +=
                (se, cert, chain, sslerror) =>
                {
                    return true;
                };
        }

        /// <summary>
        /// Creates the shared client on first use and returns an unsent request for base + action +
        /// query string. The query string always carries api-version=3.1. Callers add headers and
        /// content to the returned message and then send it themselves. Any exception thrown here
        /// reaches the caller's own try block.
        /// </summary>
        public HttpRequestMessage GetClientRequest(HttpMethod method, string action, Dictionary<string, string> queryString = null)
        {
            // The ServicePointManager settings below are process-wide. They are assigned only on
            // the call that creates the client, so they are not reapplied on later calls.
            if (client == null)
            {
                // Assignment replaces the previous protocol set rather than adding to it, so
                // afterwards only TLS 1.2 is enabled for ServicePointManager-based connections in
                // the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // TimeSpan.FromMinutes(1).TotalMilliseconds is 60000.0, cast to the int 60000.
                // Cached DNS entries are therefore treated as fresh for one minute.
                ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
                // Asks the server for gzip or deflate and decompresses transparently. This applies
                // only to the internal client; a client passed in by a caller keeps whatever
                // handler it was built with.
                var handler = new HttpClientHandler()
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                };

                client = new HttpClient(handler);
            }

            Uri requestUri;
            // api-version is always present and comes first in the dictionary, ahead of any
            // caller-supplied pairs.
            var qs = new Dictionary<string, string>() { { "api-version", "3.1" } };
            // Caller pairs are appended after api-version. If a caller also passes an
            // "api-version" key, ToDictionary throws ArgumentException on the duplicate, and the
            // endpoint method logs it as a warning. Shown callers pass productCode and imageType,
            // or dataFileGuid.
            if (queryString != null)
                qs = qs.Concat(queryString).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // The ToQueryString extension supplies the query text. With base "a/b/" and action
            // "api/ping/T1", the path part is "a/b/api/ping/T1". An unparseable result throws
            // UriFormatException from the Uri constructor.
            requestUri = new Uri(uri + action + qs.ToQueryString());
            var request = new HttpRequestMessage(method, requestUri);

            // Setup the service point used
            var sp = ServicePointManager.FindServicePoint(requestUri);
            // Sets a one-minute lease on the service point for this address, so a pooled
            // connection is closed after it has been open that long and a later request
            // reconnects. Together with the one-minute DNS refresh, a reconnect may reach a newly
            // resolved address.
            sp.ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

            // The message is new on each call. An HttpRequestMessage can be sent only once, so
            // each attempt needs its own.
            return request;
        }

        /// <summary>
        /// Returns true and the stored key when one is configured. Otherwise it returns false with
        /// apiKey set to the empty string, never null. Callers use the flag to decide whether to
        /// send at all.
        /// </summary>
        public bool GetApiKey(out string apiKey)
        {
            var ret = false;

            apiKey = string.Empty;
            if (!string.IsNullOrEmpty(this.apiKey))
            {
                apiKey = this.apiKey;
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Fetches the product list, either for all equipment or for one named equipment. It
        /// returns null when paused, without a key, on any non-success status, or on an exception.
        /// Only a success whose body deserializes yields a list.
        /// </summary>
        public List<ProductDTO> GetProducts(HttpClient httpClient, string equipmentName = null)
        {
            List<ProductDTO> products = null;
            // Looks up this endpoint's pause entry. The entry is captured in error and later used
            // for both the reboot check and the clear-on-success.
            var error = Errors.Where(x => x.ServerErrorName == nameof(GET_PRODUCTS)).FirstOrDefault();
            // Example: pause 5 minutes, entry stamped 10:00. A call at 10:03 gives 10:05 < 10:03,
            // which is false, so the method returns null without logging or sending. A call at
            // 10:06 proceeds.
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                // Runs only once the pause has expired. Example with MiddlewareErrorCountToReboot
                // = 3: three 500s leave the count at 3, and the first call after the window
                // removes the entry, raises RebootTerminal and still goes on to send the request.
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    // The entry is removed before Reboot runs. The local error still points to it
                    // afterwards, so the later Remove(error) on success finds nothing, and a new
                    // 500 starts a fresh entry with count 1.
                    Errors.Remove(error);
                    // Called outside the try block, so anything thrown while raising
                    // RebootTerminal reaches the caller instead of being logged.
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming PRODUCT PULL");
                }

                try
                {
                    // An empty or null name requests "api/products", and any other name is
                    // appended as a path segment. For example, "T1" gives "api/products/T1".
                    var action = string.IsNullOrEmpty(equipmentName) ? "api/products" : "api/products/" + equipmentName;
                    var request = GetClientRequest(HttpMethod.Get, action);

                    // Without a configured key the built request is dropped unsent, and products
                    // stays null.
                    if (GetApiKey(out string apiKey))
                    {
                        request.Headers.Add("x-api-key", apiKey);
                        // The parameter is reassigned only locally, so the caller's variable is
                        // unchanged.
                        if (httpClient == null) httpClient = client;
                        // ResponseContentRead makes the task complete only after the whole body is
                        // buffered. Wait blocks the calling thread, and a transport failure or
                        // timeout surfaces as an AggregateException that the catch below logs.
                        var getProductsAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                        getProductsAsync.Wait();
                        var response = getProductsAsync.Result;
                        if (response.IsSuccessStatusCode)
                        {
                            // Clears the pause entry captured at the top, resetting its error
                            // count. When no entry existed, Remove finds nothing and returns
                            // false.
                            Errors.Remove(error);
                            var readToEndAsync = response.Content.ReadAsStringAsync();
                            readToEndAsync.Wait();
                            // A body that is not valid JSON for the list throws here, and the
                            // catch logs it. The method then returns null even though the status
                            // was a success and the pause entry was already cleared.
                            products = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ProductDTO>>(readToEndAsync.Result);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            // The null-conditional call makes a missing subscriber harmless. The
                            // method still returns null.
                            Unauthorized?.Invoke(this, EventArgs.Empty);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                        {
                            // Looked up again rather than reusing error, because error may be null
                            // or may already have been removed by the reboot branch. In both cases
                            // a new entry must be added.
                            var termError = Errors.Where(x => x.ServerErrorName == nameof(GET_PRODUCTS)).FirstOrDefault();
                            if (termError != null)
                            {
                                // Each repeated 500 adds one to the count and restarts the window
                                // from now. For example, a second 500 at 10:06 moves the start to
                                // 10:06 and the count to 2.
                                termError.ServerErrorCount++;
                                termError.ServerErrorStartTime = DateTime.Now;
                            }
                            else
                            {
                                // The first 500 creates the entry with count 1 and is the only 500
                                // that gets logged. Later 500s only update the entry.
                                Errors.Add(new ServerError() { ServerErrorName = nameof(GET_PRODUCTS), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                logger.Debug($"Pausing product pull until{DateTime.Now}");
                                logger.Error($"GetProducts Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                        else
                        {
                            // Status codes other than success, 401 and 500, such as 404 or 503,
                            // are logged and create no pause, so the next call tries again at
                            // once.
                            logger.Error($"GetProducts Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches transport, timeout, URI and JSON failures alike. None of them
                    // touches Errors, so exceptions never pause an endpoint or count toward a
                    // reboot.
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            // Null on every path except a successful, parseable response.
            return products;
        }

        /// <summary>
        /// Raises RebootTerminal on the calling thread, synchronously with the endpoint method that
        /// called it.
        /// </summary>
        private void Reboot()
        {
            RebootTerminal.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fetches the slot list for one equipment. Unlike GetProducts, it starts from an empty
        /// list, so a paused, keyless or failed call returns an empty list rather than null. An
        /// empty or null equipmentName sends nothing.
        /// </summary>
        public List<PlanogramSlotDTO> GetPlanograms(HttpClient httpClient, string equipmentName = null)
        {
            var planograms = new List<PlanogramSlotDTO>();
            var error = Errors.Where(x => x.ServerErrorName == nameof(GET_PLANOGRAMS)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming PLANOGRAMS PULL");
                }
                try
                {
                    // The emptiness check comes after the pause and reboot checks, so a reboot can
                    // still be raised by a call that ends up sending nothing.
                    if (!string.IsNullOrEmpty(equipmentName))
                    {
                        // The route segment here is singular, "api/planogram/", unlike the plural
                        // name of the method and of the pause key.
                        var request = GetClientRequest(HttpMethod.Get, "api/planogram/" + equipmentName);

                        if (GetApiKey(out string apiKey))
                        {
                            request.Headers.Add("x-api-key", apiKey);

                            if (httpClient == null) httpClient = client;
                            var getPlanogramsAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                            getPlanogramsAsync.Wait();
                            var response = getPlanogramsAsync.Result;
                            if (response.IsSuccessStatusCode)
                            {
                                var readToEndAsync = response.Content.ReadAsStringAsync();
                                readToEndAsync.Wait();
                                // The body is read before the entry is cleared. If reading fails,
                                // the catch runs and the pause entry, if any, stays in place.
                                // GetProducts clears it before reading.
                                Errors.Remove(error);
                                planograms = Newtonsoft.Json.JsonConvert.DeserializeObject<List<PlanogramSlotDTO>>(readToEndAsync.Result);
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                Unauthorized?.Invoke(this, EventArgs.Empty);
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            {
                                // Same re-lookup as in GetProducts, keyed by "GET_PLANOGRAMS". A
                                // reboot earlier in this call leaves no entry, so this 500 starts
                                // a new count of 1.
                                var termError = Errors.Where(x => x.ServerErrorName == nameof(GET_PLANOGRAMS)).FirstOrDefault();
                                if (termError != null)
                                {
                                    termError.ServerErrorCount++;
                                    termError.ServerErrorStartTime = DateTime.Now;
                                }
                                else
                                {
                                    Errors.Add(new ServerError() { ServerErrorName = nameof(GET_PLANOGRAMS), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                    logger.Debug($"Pausing PLANOGRAMS pull until{DateTime.Now}");
                                    logger.Error($"GetPlanograms Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                                }
                            }
                            else
                            {
                                // Non-500 failures are logged with the equipment name and leave
                                // planograms as the empty list created at the top.
                                logger.Error($"GetPlanograms Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return planograms;
        }

        /// <summary>
        /// Fetches one image record, selected by product code and image type, for one equipment. It
        /// returns null unless a success body deserializes. equipmentName is not checked, so null
        /// gives the path "api/productimage/".
        /// </summary>
        public ProductImageDTO GetProductImage(HttpClient httpClient, string equipmentName, string productCode, string imageType)
        {
            ProductImageDTO productImage = null;

            var error = Errors.Where(x => x.ServerErrorName == nameof(GET_PRODUCT_IMAGE)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming PRODUCT IMAGE PULL");
                }

                try
                {
                    // These two pairs follow api-version in the final query string. Their keys
                    // differ from each other and from "api-version", so the merge in
                    // GetClientRequest cannot hit a duplicate.
                    var qs = new Dictionary<string, string>();
                    qs.Add("productCode", productCode);
                    qs.Add("imageType", imageType);

                    var request = GetClientRequest(HttpMethod.Get, "api/productimage/" + equipmentName, qs);

                    if (GetApiKey(out string apiKey))
                    {
                        request.Headers.Add("x-api-key", apiKey);
                        if (httpClient == null) httpClient = client;
                        var getProductImageAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                        getProductImageAsync.Wait();
                        var response = getProductImageAsync.Result;
                        if (response.IsSuccessStatusCode)
                        {
                            var readToEndAsync = response.Content.ReadAsStringAsync();
                            readToEndAsync.Wait();
                            Errors.Remove(error);
                            // Only this branch assigns productImage, so a paused, keyless or
                            // failed call returns null.
                            productImage = Newtonsoft.Json.JsonConvert.DeserializeObject<ProductImageDTO>(readToEndAsync.Result);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            Unauthorized?.Invoke(this, EventArgs.Empty);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                        {
                            // The pause for a single image is keyed separately from
                            // GetProductImages ("GET_PRODUCT_IMAGE" versus "GET_PRODUCT_IMAGES"),
                            // so a 500 on one does not block the other.
                            var termError = Errors.Where(x => x.ServerErrorName == nameof(GET_PRODUCT_IMAGE)).FirstOrDefault();
                            if (termError != null)
                            {
                                termError.ServerErrorCount++;
                                termError.ServerErrorStartTime = DateTime.Now;
                            }
                            else
                            {
                                Errors.Add(new ServerError() { ServerErrorName = nameof(GET_PRODUCT_IMAGE), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                logger.Debug($"Pausing PRODUCT IMAGE pull until{DateTime.Now}");
                                logger.Error($"GetProductImage Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                        else
                        {
                            logger.Error($"GetProductImage Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return productImage;
        }

        /// <summary>
        /// Fetches all image records for one equipment into a list that starts empty, so failures
        /// return an empty list rather than null. A null equipmentName concatenates as empty,
        /// giving "api/productImages/".
        /// </summary>
        public List<ProductImageDTO> GetProductImages(HttpClient httpClient, string equipmentName = null)
        {
            var productImages = new List<ProductImageDTO>();
            var error = Errors.Where(x => x.ServerErrorName == nameof(GET_PRODUCT_IMAGES)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming PRODUCT IMAGES PULL");
                }
                try
                {
                    // The route here uses mixed case "productImages", while GetProductImage uses
                    // "productimage".
                    var request = GetClientRequest(HttpMethod.Get, "api/productImages/" + equipmentName);

                    if (GetApiKey(out string apiKey))
                    {
                        request.Headers.Add("x-api-key", apiKey);
                        if (httpClient == null) httpClient = client;
                        var getProductImagesAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                        getProductImagesAsync.Wait();
                        var response = getProductImagesAsync.Result;
                        if (response.IsSuccessStatusCode)
                        {
                            var readToEndAsync = response.Content.ReadAsStringAsync();
                            readToEndAsync.Wait();
                            Errors.Remove(error);
                            // Replaces the empty starting list with the deserialized result, and
                            // only on success.
                            productImages = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ProductImageDTO>>(readToEndAsync.Result);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            Unauthorized?.Invoke(this, EventArgs.Empty);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                        {
                            var termError = Errors.Where(x => x.ServerErrorName == nameof(GET_PRODUCT_IMAGES)).FirstOrDefault();
                            if (termError != null)
                            {
                                termError.ServerErrorCount++;
                                termError.ServerErrorStartTime = DateTime.Now;
                            }
                            else
                            {
                                // The first 500 for the image list creates its own entry,
                                // independent of every other endpoint's pause.
                                Errors.Add(new ServerError() { ServerErrorName = nameof(GET_PRODUCT_IMAGES), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                logger.Debug($"Pausing GetProductImages pull until{DateTime.Now}");
                                logger.Error($"GetProductImages Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                        else
                        {
                            logger.Error($"GetProductImages Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return productImages;
        }

        /// <summary>
        /// Fetches promotions for one equipment and takes no client parameter. It always sends
        /// through the shared client, which GetClientRequest has created by the time SendAsync
        /// runs. The result starts as an empty list.
        /// </summary>
        public List<PromotionDTO> GetPromotions(string equipmentName = null)
        {
            var promotions = new List<PromotionDTO>();

            var error = Errors.Where(x => x.ServerErrorName == nameof(GET_PROMOTIONS)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming PROMOTIONS PULL");
                }

                try
                {
                    // equipmentName is not checked, so null or empty gives "api/Promotions/".
                    var request = GetClientRequest(HttpMethod.Get, "api/Promotions/" + equipmentName);
                    if (GetApiKey(out string apiKey))
                    {
                        request.Headers.Add("x-api-key", apiKey);

                        // Uses the field directly. Settings on any client that callers pass to the
                        // other methods therefore never apply here.
                        var getPromotionsAsync = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                        getPromotionsAsync.Wait();
                        var response = getPromotionsAsync.Result;
                        if (response.IsSuccessStatusCode)
                        {
                            var readToEndAsync = response.Content.ReadAsStringAsync();
                            readToEndAsync.Wait();
                            // The pause entry is cleared only after the body has been read
                            // successfully.
                            Errors.Remove(error);
                            promotions = Newtonsoft.Json.JsonConvert.DeserializeObject<List<PromotionDTO>>(readToEndAsync.Result);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                        {
                            // 500 handling matches the other endpoints, under the key
                            // "GET_PROMOTIONS".
                            var termError = Errors.Where(x => x.ServerErrorName == nameof(GET_PROMOTIONS)).FirstOrDefault();
                            if (termError != null)
                            {
                                termError.ServerErrorCount++;
                                termError.ServerErrorStartTime = DateTime.Now;
                            }
                            else
                            {
                                Errors.Add(new ServerError() { ServerErrorName = nameof(GET_PROMOTIONS), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                logger.Debug($"Pausing PROMOTIONS pull until{DateTime.Now}");
                                logger.Error($"GetPromotions Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                        else
                        {
                            // This method has no 401 branch, so an unauthorized response lands
                            // here: it is logged and does not raise Unauthorized.
                            logger.Error($"GetPromotions Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return promotions;
        }

        /// <summary>
        /// Returns true only when the endpoint answers with a success status and the body "PONG".
        /// Every other outcome returns false. No x-api-key header is attached, and the method runs
        /// even when no key is configured.
        /// </summary>
        public bool Ping(HttpClient httpClient, string equipmentName)
        {
            var error = Errors.Where(x => x.ServerErrorName == nameof(GET_PING)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming PING");
                }
                try
                {
                    // equipmentName is not checked, so a null name gives "api/ping/".
                    var request = GetClientRequest(HttpMethod.Get, "api/ping/" + equipmentName);
                    if (httpClient == null) httpClient = client;
                    var getPingAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    getPingAsync.Wait();
                    var response = getPingAsync.Result;
                    // Any non-success status throws HttpRequestException here. The catch logs it
                    // as a warning, and the method returns false.
                    response.EnsureSuccessStatusCode();
                    var readToEndAsync = response.Content.ReadAsStringAsync();
                    readToEndAsync.Wait();

                    var result = readToEndAsync.Result;
                    // Case-insensitive under the current culture, so "pong" and "Pong" match. A
                    // body with surrounding whitespace or JSON quotes, such as "\"PONG\"", does
                    // not match and falls through to false.
                    if (string.Equals(result, "PONG", StringComparison.CurrentCultureIgnoreCase))
                        return true;
                    if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                    {
                        if (Errors.Where(x => x.ServerErrorName == nameof(GET_PING)).FirstOrDefault() != null)
                        {
                            Errors.Where(x => x.ServerErrorName == nameof(GET_PING)).FirstOrDefault().ServerErrorCount++;
                        }
                        else
                        {
                            Errors.Add(new ServerError() { ServerErrorName = nameof(GET_PING), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                            logger.Debug($"Pausing PING pull until{DateTime.Now}");
                            logger.Error($"Ping Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            // Reached when paused, after any exception, or when a success body is not "PONG".
            return false;
        }

        /// <summary>
        /// Sends the sale records as a JSON body for one equipment. It returns true only if the
        /// server answers with a success status and the body "true". An empty or null equipmentName
        /// or a missing key sends nothing and returns false.
        /// </summary>
        public bool PostSales(HttpClient httpClient, string equipmentName, List<SaleDTO> sales)
        {
            var result = false;

            var error = Errors.Where(x => x.ServerErrorName == nameof(POST_SALES)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming POSTING SALES");
                }
                try
                {
                    if (!string.IsNullOrEmpty(equipmentName))
                    {
                        var request = GetClientRequest(HttpMethod.Post, "api/sales/" + equipmentName);

                        if (GetApiKey(out string apiKey))
                        {
                            request.Headers.Add("x-api-key", apiKey);
                            // Serializes the whole list with Newtonsoft.Json into one UTF-8 body
                            // with content type application/json.
                            var contentJson = Newtonsoft.Json.JsonConvert.SerializeObject(sales);
                            request.Content = new StringContent(contentJson, Encoding.UTF8, "application/json");

                            if (httpClient == null) httpClient = client;
                            var postSalesAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                            postSalesAsync.Wait();
                            var response = postSalesAsync.Result;
                            if (response.IsSuccessStatusCode)
                            {
                                // Cleared before the body is read, so the pause entry is gone even
                                // if reading or the comparison below fails.
                                Errors.Remove(error);
                                var readToEndAsync = response.Content.ReadAsStringAsync();
                                readToEndAsync.Wait();
                                // The status alone is not enough. For example, a 200 with body
                                // "TRUE" gives true, while a 200 with body "1" or "\"true\""
                                // leaves result false, even though the pause entry was cleared.
                                if (string.Equals(readToEndAsync.Result, "true", StringComparison.CurrentCultureIgnoreCase))
                                    result = true;
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                Unauthorized?.Invoke(this, EventArgs.Empty);
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            {
                                // Keyed by "POST_SALES". While this pause lasts, every call
                                // returns false without sending.
                                var termError = Errors.Where(x => x.ServerErrorName == nameof(POST_SALES)).FirstOrDefault();
                                if (termError != null)
                                {
                                    termError.ServerErrorCount++;
                                    termError.ServerErrorStartTime = DateTime.Now;
                                }
                                else
                                {
                                    Errors.Add(new ServerError() { ServerErrorName = nameof(POST_SALES), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                    logger.Debug($"Pausing POSTING SALES until{DateTime.Now}");
                                    logger.Error($"PostSales Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                                }
                            }
                            else
                            {
                                logger.Error($"PostSales Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return result;
        }

        /// <summary>
        /// Posts reload records exactly as PostSales posts sales, to "api/reloads/{equipmentName}".
        /// Success again requires the body "true".
        /// </summary>
        public bool PostReloads(HttpClient httpClient, string equipmentName, List<ReloadDTO> reloads)
        {
            var result = false;

            var error = Errors.Where(x => x.ServerErrorName == nameof(POST_RELOADS)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming POSTING RELOADS");
                }
                try
                {
                    if (!string.IsNullOrEmpty(equipmentName))
                    {
                        var request = GetClientRequest(HttpMethod.Post, "api/reloads/" + equipmentName);

                        if (GetApiKey(out string apiKey))
                        {
                            request.Headers.Add("x-api-key", apiKey);
                            // The list is sent as it is given. Batching and retrying are left to
                            // the caller, which learns only the boolean result.
                            var contentJson = Newtonsoft.Json.JsonConvert.SerializeObject(reloads);
                            request.Content = new StringContent(contentJson, Encoding.UTF8, "application/json");

                            if (httpClient == null) httpClient = client;
                            var postReloadsAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                            postReloadsAsync.Wait();
                            var response = postReloadsAsync.Result;
                            if (response.IsSuccessStatusCode)
                            {
                                var readToEndAsync = response.Content.ReadAsStringAsync();
                                readToEndAsync.Wait();
                                // Unlike PostSales, the entry here is cleared only after the body
                                // has been read.
                                Errors.Remove(error);
                                if (string.Equals(readToEndAsync.Result, "true", StringComparison.CurrentCultureIgnoreCase))
                                    result = true;
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                Unauthorized?.Invoke(this, EventArgs.Empty);
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            {
                                // Keyed by "POST_RELOADS", separate from sales, so a failing
                                // reload endpoint does not pause sales posting.
                                var termError = Errors.Where(x => x.ServerErrorName == nameof(POST_RELOADS)).FirstOrDefault();
                                if (termError != null)
                                {
                                    termError.ServerErrorCount++;
                                    termError.ServerErrorStartTime = DateTime.Now;
                                }
                                else
                                {
                                    Errors.Add(new ServerError() { ServerErrorName = nameof(POST_RELOADS), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                    logger.Debug($"Pausing POSTING RELOADS until{DateTime.Now}");
                                    logger.Error($"PostReloads Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                                }
                            }
                            else
                            {
                                logger.Error($"PostReloads Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return result;
        }

        /// <summary>
        /// Posts a single collection object, not a list, to "api/cash/{equipmentName}". It returns
        /// true only for a success status with body "true", compared ignoring case.
        /// </summary>
        public bool PostCashCollection(HttpClient httpClient, string equipmentName, CollectionDTO collections)
        {
            var result = false;

            var error = Errors.Where(x => x.ServerErrorName == nameof(POST_CASH_COLLECTION)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming POSTING CASH COLLECTION");
                }
                try
                {
                    if (!string.IsNullOrEmpty(equipmentName))
                    {
                        var request = GetClientRequest(HttpMethod.Post, "api/cash/" + equipmentName);

                        if (GetApiKey(out string apiKey))
                        {
                            request.Headers.Add("x-api-key", apiKey);
                            // The one CollectionDTO becomes a JSON object body rather than an
                            // array.
                            var contentJson = Newtonsoft.Json.JsonConvert.SerializeObject(collections);
                            request.Content = new StringContent(contentJson, Encoding.UTF8, "application/json");

                            if (httpClient == null) httpClient = client;
                            var postCashCollectionAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                            postCashCollectionAsync.Wait();
                            var response = postCashCollectionAsync.Result;
                            if (response.IsSuccessStatusCode)
                            {
                                var readToEndAsync = response.Content.ReadAsStringAsync();
                                readToEndAsync.Wait();
                                Errors.Remove(error);
                                if (string.Equals(readToEndAsync.Result, "true", StringComparison.CurrentCultureIgnoreCase))
                                    result = true;
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                Unauthorized?.Invoke(this, EventArgs.Empty);
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            {
                                // Pauses under "POST_CASH_COLLECTION" on a 500. The other statuses
                                // are only logged.
                                var termError = Errors.Where(x => x.ServerErrorName == nameof(POST_CASH_COLLECTION)).FirstOrDefault();
                                if (termError != null)
                                {
                                    termError.ServerErrorCount++;
                                    termError.ServerErrorStartTime = DateTime.Now;
                                }
                                else
                                {
                                    Errors.Add(new ServerError() { ServerErrorName = nameof(POST_CASH_COLLECTION), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                    logger.Debug($"Pausing POSTING CASH COLLECTION until{DateTime.Now}");
                                    logger.Error($"PostCashCollection Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                                }
                            }
                            else
                            {
                                logger.Error($"PostCashCollection Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return result;
        }

        /// <summary>
        /// Sends a heartbeat for one equipment and returns true on any success status. On success,
        /// the raw response body is handed back through responseCommand, unparsed. On every other
        /// path responseCommand stays empty and the result is false.
        /// </summary>
        public bool Heartbeat(HttpClient httpClient, string equipmentName, out string responseCommand, string subComponentIpAddress = "")
        {
            var result = false;
            // Set before the pause check, so a paused call still yields an empty command.
            responseCommand = string.Empty;

            var error = Errors.Where(x => x.ServerErrorName == nameof(GET_HEARTBEAT)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming GETTING HEARTBEAT");
                }
                try
                {
                    if (!string.IsNullOrEmpty(equipmentName))
                    {
                        var request = GetClientRequest(HttpMethod.Get, "api/Heartbeat/" + equipmentName);

                        if (GetApiKey(out string apiKey))
                        {
                            request.Headers.Add("x-api-key", apiKey);

                            // The extra header is sent only when an address is given. With the
                            // default "" it is omitted.
                            if (!string.IsNullOrEmpty(subComponentIpAddress))
                                request.Headers.Add("subcomponentIpAddress", subComponentIpAddress);

                            if (httpClient == null) httpClient = client;
                            var getHeartbeatAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                            getHeartbeatAsync.Wait();
                            var response = getHeartbeatAsync.Result;
                            if (response.IsSuccessStatusCode)
                            {
                                var readToEndAsync = response.Content.ReadAsStringAsync();
                                readToEndAsync.Wait();
                                Errors.Remove(error);
                                // The body is passed back as it is, with no trimming or JSON
                                // parsing, so callers must interpret it themselves.
                                responseCommand = readToEndAsync.Result;
                                result = true;
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                Unauthorized?.Invoke(this, EventArgs.Empty);
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            {
                                // Keyed by "GET_HEARTBEAT". While paused, heartbeats return false
                                // without contacting the server.
                                var termError = Errors.Where(x => x.ServerErrorName == nameof(GET_HEARTBEAT)).FirstOrDefault();
                                if (termError != null)
                                {
                                    termError.ServerErrorCount++;
                                    termError.ServerErrorStartTime = DateTime.Now;
                                }
                                else
                                {
                                    Errors.Add(new ServerError() { ServerErrorName = nameof(GET_HEARTBEAT), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                    logger.Debug($"Pausing GETTING HEARTBEAT until{DateTime.Now}");
                                    logger.Error($"Heartbeat Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                                }
                            }
                            else
                            {
                                logger.Error($"Heartbeat Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the full heartbeat, with its pause, reboot and event handling, and discards the
        /// returned command. Only the success flag reaches the caller.
        /// </summary>
        public bool Heartbeat(HttpClient httpClient, string equipmentName, string subComponentIpAddress)
        {
            var result = Heartbeat(httpClient, equipmentName, out string responseCommand, subComponentIpAddress);

            // We don't really care about what came back, as we're just updating the heartbeat details

            return result;
        }

        /// <summary>
        /// Posts a provisioning request without any x-api-key header and without an equipment name.
        /// It returns the parsed response, or null when paused, on failure, or when a success body
        /// is empty.
        /// </summary>
        public ProvisionResponseDTO PostProvision(HttpClient httpClient, ProvisionRequestDTO provisionRequest)
        {
            ProvisionResponseDTO provisionResponse = null;

            var error = Errors.Where(x => x.ServerErrorName == nameof(POST_PROVISION)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming POSTING PROVISION");
                }
                try
                {
                    // The request goes to "api/Provision" with no name segment. It is sent even
                    // when GetApiKey would report no key.
                    var request = GetClientRequest(HttpMethod.Post, "api/Provision");
                    var contentJson = Newtonsoft.Json.JsonConvert.SerializeObject(provisionRequest);
                    request.Content = new StringContent(contentJson, Encoding.UTF8, "application/json");

                    if (httpClient == null) httpClient = client;
                    var postProvisionAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    postProvisionAsync.Wait();
                    var response = postProvisionAsync.Result;
                    if (response.IsSuccessStatusCode)
                    {
                        var readToEndAsync = response.Content.ReadAsStringAsync();
                        readToEndAsync.Wait();
                        Errors.Remove(error);
                        var result = readToEndAsync.Result;
                        // An empty success body skips deserialization and leaves provisionResponse
                        // null, the same value a failure would return.
                        if (!string.IsNullOrEmpty(result))
                        {
                            provisionResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<ProvisionResponseDTO>(result);
                        }
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                    {
                        var termError = Errors.Where(x => x.ServerErrorName == nameof(POST_PROVISION)).FirstOrDefault();
                        if (termError != null)
                        {
                            termError.ServerErrorCount++;
                            termError.ServerErrorStartTime = DateTime.Now;
                        }
                        else
                        {
                            // The first 500 is logged with provisionRequest.tag in place of an
                            // equipment name.
                            Errors.Add(new ServerError() { ServerErrorName = nameof(POST_PROVISION), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                            logger.Debug($"Pausing POSTTING PROVISION until{DateTime.Now}");
                            logger.Error($"PostProvision Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {provisionRequest.tag}");
                        }
                    }
                    else
                    {
                        // There is no 401 branch here, so an unauthorized response is only logged
                        // and does not raise Unauthorized.
                        logger.Error($"PostProvision Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {provisionRequest.tag}");
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return provisionResponse;
        }

        /// <summary>
        /// Posts an equipment metadata object. Unlike PostSales, any success status counts, and the
        /// response body is never read. An empty or null equipmentName or a missing key sends
        /// nothing and returns false.
        /// </summary>
        public bool MetadataUpdate(HttpClient httpClient, string equipmentName, MetadataDTO equipment)
        {
            var result = false;

            var error = Errors.Where(x => x.ServerErrorName == nameof(POST_METADATA)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming METADATA UPDATE");
                }
                try
                {
                    if (!string.IsNullOrEmpty(equipmentName))
                    {
                        var request = GetClientRequest(HttpMethod.Post, "api/MetadataUpdate/" + equipmentName);

                        if (GetApiKey(out string apiKey))
                        {
                            request.Headers.Add("x-api-key", apiKey);

                            var contentJson = Newtonsoft.Json.JsonConvert.SerializeObject(equipment);
                            request.Content = new StringContent(contentJson, Encoding.UTF8, "application/json");

                            if (httpClient == null) httpClient = client;
                            var postMetadataAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                            postMetadataAsync.Wait();
                            var response = postMetadataAsync.Result;
                            if (response.IsSuccessStatusCode)
                            {
                                // The result is true on status alone, so a success response with
                                // any body, including an empty one, counts as done.
                                result = true;
                                Errors.Remove(error);
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                Unauthorized?.Invoke(this, EventArgs.Empty);
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            {
                                // Keyed by "POST_METADATA", not by the string value of that field.
                                var termError = Errors.Where(x => x.ServerErrorName == nameof(POST_METADATA)).FirstOrDefault();
                                if (termError != null)
                                {
                                    termError.ServerErrorCount++;
                                    termError.ServerErrorStartTime = DateTime.Now;
                                }
                                else
                                {
                                    Errors.Add(new ServerError() { ServerErrorName = nameof(POST_METADATA), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                    logger.Debug($"Pausing METADATA UPDATE until{DateTime.Now}");
                                    logger.Error($"MetadataUpdate Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                                }
                            }
                            else
                            {
                                logger.Error($"MetadataUpdate Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return result;
        }

        /// <summary>
        /// Fetches weather data for one equipment. It returns null when paused, keyless or failing,
        /// and also when a success body is empty, because deserialization is skipped then.
        /// </summary>
        public WeatherDTO GetWeather(HttpClient httpClient, string equipmentName)
        {
            WeatherDTO weather = null;

            var error = Errors.Where(x => x.ServerErrorName == nameof(GET_WEATHER)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming GETTING_WEATHER");
                }

                try
                {
                    var request = GetClientRequest(HttpMethod.Get, "api/weather/" + equipmentName);

                    if (GetApiKey(out string apiKey))
                    {
                        request.Headers.Add("x-api-key", apiKey);

                        if (httpClient == null) httpClient = client;
                        var weatherAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                        weatherAsync.Wait();
                        var response = weatherAsync.Result;
                        if (response.IsSuccessStatusCode)
                        {
                            var readToEndAsync = response.Content.ReadAsStringAsync();
                            readToEndAsync.Wait();
                            Errors.Remove(error);
                            var result = readToEndAsync.Result;
                            // Only a non-empty body is deserialized. An empty success body still
                            // clears the pause entry but returns null.
                            if (!string.IsNullOrEmpty(result))
                            {
                                weather = Newtonsoft.Json.JsonConvert.DeserializeObject<WeatherDTO>(result);
                            }
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            Unauthorized?.Invoke(this, EventArgs.Empty);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                        {
                            // Keyed by "GET_WEATHER". Each repeated 500 pushes the window forward
                            // from the time of that failure.
                            var termError = Errors.Where(x => x.ServerErrorName == nameof(GET_WEATHER)).FirstOrDefault();
                            if (termError != null)
                            {
                                termError.ServerErrorCount++;
                                termError.ServerErrorStartTime = DateTime.Now;
                            }
                            else
                            {
                                Errors.Add(new ServerError() { ServerErrorName = nameof(GET_WEATHER), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                logger.Debug($"Pausing GET_WEATHER until{DateTime.Now}");
                                logger.Error($"GetWeather Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                        else
                        {
                            logger.Error($"GetWeather Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return weather;
        }

        /// <summary>
        /// Posts message records for one equipment and returns true on any success status, without
        /// reading the body. An empty or null equipmentName or a missing key returns false without
        /// sending.
        /// </summary>
        public bool PostMessages(HttpClient httpClient, string equipmentName, List<MessageDTO> alerts)
        {
            var result = false;

            var error = Errors.Where(x => x.ServerErrorName == nameof(POST_MESSAGES)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared resuming POST_MESSAGES");
                }
                try
                {
                    if (!string.IsNullOrEmpty(equipmentName))
                    {
                        var request = GetClientRequest(HttpMethod.Post, "api/messages/" + equipmentName);

                        if (GetApiKey(out string apiKey))
                        {
                            request.Headers.Add("x-api-key", apiKey);
                            // The list is serialized under the parameter name alerts. The route
                            // and pause key use "messages".
                            var contentJson = Newtonsoft.Json.JsonConvert.SerializeObject(alerts);
                            request.Content = new StringContent(contentJson, Encoding.UTF8, "application/json");

                            if (httpClient == null) httpClient = client;
                            var postMessagesAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                            postMessagesAsync.Wait();
                            var response = postMessagesAsync.Result;
                            if (response.IsSuccessStatusCode)
                            {
                                result = true;
                                Errors.Remove(error);
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                Unauthorized?.Invoke(this, EventArgs.Empty);
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            {
                                // Keyed by "POST_MESSAGES". The first 500 logs, and later ones
                                // only add to the count.
                                var termError = Errors.Where(x => x.ServerErrorName == nameof(POST_MESSAGES)).FirstOrDefault();
                                if (termError != null)
                                {
                                    termError.ServerErrorCount++;
                                    termError.ServerErrorStartTime = DateTime.Now;
                                }
                                else
                                {
                                    Errors.Add(new ServerError() { ServerErrorName = nameof(POST_MESSAGES), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                    logger.Debug($"Pausing POST_MESSAGES until{DateTime.Now}");
                                    logger.Error($"PostMessages Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                                }
                            }
                            else
                            {
                                logger.Error($"PostMessages Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return result;
        }

        /// <summary>
        /// Posts event records for one equipment. It follows PostMessages in every respect: success
        /// status alone gives true, and no body is read.
        /// </summary>
        public bool PostEvents(HttpClient httpClient, string equipmentName, List<EventDTO> events)
        {
            var result = false;

            var error = Errors.Where(x => x.ServerErrorName == nameof(POST_EVENTS)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared, resuming POST_EVENTS");
                }
                try
                {
                    if (!string.IsNullOrEmpty(equipmentName))
                    {
                        var request = GetClientRequest(HttpMethod.Post, "api/events/" + equipmentName);

                        if (GetApiKey(out string apiKey))
                        {
                            request.Headers.Add("x-api-key", apiKey);
                            // Serializes the whole event list into one JSON array body.
                            var contentJson = Newtonsoft.Json.JsonConvert.SerializeObject(events);
                            request.Content = new StringContent(contentJson, Encoding.UTF8, "application/json");

                            if (httpClient == null) httpClient = client;
                            var postEventsAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                            postEventsAsync.Wait();
                            var response = postEventsAsync.Result;
                            if (response.IsSuccessStatusCode)
                            {
                                result = true;
                                Errors.Remove(error);
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                Unauthorized?.Invoke(this, EventArgs.Empty);
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            {
                                // Keyed by "POST_EVENTS", separate from messages, so each endpoint
                                // pauses on its own 500s.
                                var termError = Errors.Where(x => x.ServerErrorName == nameof(POST_EVENTS)).FirstOrDefault();
                                if (termError != null)
                                {
                                    termError.ServerErrorCount++;
                                    termError.ServerErrorStartTime = DateTime.Now;
                                }
                                else
                                {
                                    Errors.Add(new ServerError() { ServerErrorName = nameof(POST_EVENTS), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                    logger.Debug($"Pausing POST_EVENTS until{DateTime.Now}");
                                    logger.Error($"PostEvents Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                                }
                            }
                            else
                            {
                                logger.Error($"PostEvents Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return result;
        }

        /// <summary>
        /// Fetches the advertisement list for one equipment. Unlike GetPromotions, it returns null,
        /// not an empty list, when paused, keyless or failing. equipmentName is not checked.
        /// </summary>
        public List<AdvertisementDTO> GetAdvertisements(HttpClient httpClient, string equipmentName)
        {
            List<AdvertisementDTO> adverts = null;

            var error = Errors.Where(x => x.ServerErrorName == nameof(GET_ADVERTISEMENTS)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared, resuming GET_ADVERTISEMENTS");
                }
                try
                {
                    var request = GetClientRequest(HttpMethod.Get, "api/advertisements/" + equipmentName);

                    if (GetApiKey(out string apiKey))
                    {
                        request.Headers.Add("x-api-key", apiKey);
                        if (httpClient == null) httpClient = client;
                        var advertisementsAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                        advertisementsAsync.Wait();
                        var response = advertisementsAsync.Result;
                        if (response.IsSuccessStatusCode)
                        {
                            var readToEndAsync = response.Content.ReadAsStringAsync();
                            readToEndAsync.Wait();
                            Errors.Remove(error);
                            // Only this branch assigns adverts. A success body that fails to parse
                            // throws into the catch and the method returns null.
                            adverts = Newtonsoft.Json.JsonConvert.DeserializeObject<List<AdvertisementDTO>>(readToEndAsync.Result);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            Unauthorized?.Invoke(this, EventArgs.Empty);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                        {
                            // Keyed by "GET_ADVERTISEMENTS".
                            var termError = Errors.Where(x => x.ServerErrorName == nameof(GET_ADVERTISEMENTS)).FirstOrDefault();
                            if (termError != null)
                            {
                                termError.ServerErrorCount++;
                                termError.ServerErrorStartTime = DateTime.Now;
                            }
                            else
                            {
                                Errors.Add(new ServerError() { ServerErrorName = nameof(GET_ADVERTISEMENTS), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                logger.Debug($"Pausing GET_ADVERTISEMENTS until{DateTime.Now}");
                                logger.Error($"GetAdvertisements Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                        else
                        {
                            logger.Error($"GetAdvertisements Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return adverts;
        }

        /// <summary>
        /// Fetches one data file record for an equipment. The file is identified by the
        /// dataFileGuid query parameter, which follows api-version. It returns null unless a
        /// success body deserializes.
        /// </summary>
        public DataFileDTO GetFile(HttpClient httpClient, string equipmentName, string dataFileId)
        {
            DataFileDTO dataFile = null;

            var error = Errors.Where(x => x.ServerErrorName == nameof(GET_FILE)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared, resuming GET_FILE");
                }
                try
                {
                    // dataFileId is passed as the value of "dataFileGuid". Its text is used as
                    // given, with no parsing or format check here.
                    var request = GetClientRequest(HttpMethod.Get, "api/DataFile/" + equipmentName, new Dictionary<string, string>
                    {
                        { "dataFileGuid", dataFileId }
                    });

                    if (GetApiKey(out string apiKey))
                    {
                        request.Headers.Add("x-api-key", apiKey);
                        if (httpClient == null) httpClient = client;
                        var filesAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                        filesAsync.Wait();
                        var response = filesAsync.Result;
                        if (response.IsSuccessStatusCode)
                        {
                            var readToEndAsync = response.Content.ReadAsStringAsync();
                            readToEndAsync.Wait();
                            Errors.Remove(error);
                            dataFile = Newtonsoft.Json.JsonConvert.DeserializeObject<DataFileDTO>(readToEndAsync.Result);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            Unauthorized?.Invoke(this, EventArgs.Empty);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                        {
                            // Keyed by "GET_FILE". A pause here blocks only file fetches, not the
                            // other GET endpoints.
                            var termError = Errors.Where(x => x.ServerErrorName == nameof(GET_FILE)).FirstOrDefault();
                            if (termError != null)
                            {
                                termError.ServerErrorCount++;
                                termError.ServerErrorStartTime = DateTime.Now;
                            }
                            else
                            {
                                Errors.Add(new ServerError() { ServerErrorName = nameof(GET_FILE), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                logger.Debug($"Pausing GET_FILE until{DateTime.Now}");
                                logger.Error($"GetFile Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                        else
                        {
                            logger.Error($"GetFile Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return dataFile;
        }

        /// <summary>
        /// Fetches network usage statistics for one equipment as a list. It returns null when
        /// paused, keyless or failing. Its pause entries use the key "GET_NETWORK_USAGE".
        /// </summary>
        public List<StatsDTO> GetNetworkUsage(HttpClient httpClient, string equipmentName)
        {
            List<StatsDTO> networkDTO = null;
            var error = Errors.Where(x => x.ServerErrorName == nameof(GET_NETWORK_USAGE)).FirstOrDefault();
            bool canRun = error == null || error.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now;
            if (canRun)
            {
                if (!string.IsNullOrEmpty(error?.ServerErrorName) && error.ServerErrorCount == MiddlewareErrorCountToReboot)
                {
                    Errors.Remove(error);
                    Reboot();
                    logger.Debug("Pause @" + error.ServerErrorName + " has been cleared, resuming GET_FILE");
                }

                try
                {
                    // equipmentName is not checked, so null gives "api/networkusage/".
                    var request = GetClientRequest(HttpMethod.Get, "api/networkusage/" + equipmentName);

                    if (GetApiKey(out string apiKey))
                    {
                        request.Headers.Add("x-api-key", apiKey);
                        if (httpClient == null) httpClient = client;
                        var getNetworkUsageAsync = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                        getNetworkUsageAsync.Wait();
                        var response = getNetworkUsageAsync.Result;
                        if (response.IsSuccessStatusCode)
                        {
                            var readToEndAsync = response.Content.ReadAsStringAsync();
                            readToEndAsync.Wait();
                            Errors.Remove(error);
                            // Only a successful, parseable response replaces the null starting
                            // value.
                            networkDTO = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StatsDTO>>(readToEndAsync.Result);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            Unauthorized?.Invoke(this, EventArgs.Empty);
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                        {
                            // The re-lookup and the add on the first 500 both use
                            // "GET_NETWORK_USAGE", so the pause check at the top of this method
                            // finds the same entry.
                            var termError = Errors.Where(x => x.ServerErrorName == nameof(GET_NETWORK_USAGE)).FirstOrDefault();
                            if (termError != null)
                            {
                                termError.ServerErrorCount++;
                                termError.ServerErrorStartTime = DateTime.Now;
                            }
                            else
                            {
                                Errors.Add(new ServerError() { ServerErrorName = nameof(GET_NETWORK_USAGE), ServerErrorStartTime = DateTime.Now, ServerErrorCount = 1 });
                                logger.Debug($"Pausing GET_NETWORK_USAGE until{DateTime.Now}");
                                logger.Error($"GetNetworkUsage Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                            }
                        }
                        else
                        {
                            logger.Error($"GetNetworkUsage Error: Server responded with ({response.StatusCode}){response.ReasonPhrase} for {equipmentName}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "An unhandled exception has occurred");
                }
            }

            return networkDTO;
        }
    }
}
