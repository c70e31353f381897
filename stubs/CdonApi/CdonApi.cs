// Stand-in for CDON's merchant API (not available here): routes, states and texts come from the plug-in's CdonDefaults.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Marketplace.Cdon;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CdonApi;

/// <summary>In-memory data of the stand-in: one shop per merchant id and environment.</summary>
public class CdonData
{
    /// <summary>
    /// Shops are held only in this process's memory, so every article and order is lost when the
    /// process restarts, whereas CDON's merchant API keeps a merchant's data between calls.
    /// </summary>
    private readonly Dictionary<(string, bool), Shop> _shops = new();
    private readonly Dictionary<string, (DateTime Start, int Used)> _usage = new();

    public CdonData(IConfiguration configuration)
    {
        ProcessingDelay = TimeSpan.FromSeconds(configuration.GetValue("ProcessingSeconds", 5d));
        Categories = JsonConvert.DeserializeObject<List<CdonCategory>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "categories.json")), CdonHttpClient.SerializerSettings);
    }

    /// <summary>How long an article stays pending before CDON's asynchronous checks report on it.</summary>
    public TimeSpan ProcessingDelay { get; set; }

    /// <summary>Requests per hour of a merchant (no entry: no limit).</summary>
    public Dictionary<string, int> Quotas { get; } = new();

    public List<CdonCategory> Categories { get; }

    public Shop GetShop(string merchantId, bool sandbox)
    {
        lock (_shops)
        {
            if (!_shops.TryGetValue((merchantId, sandbox), out var shop))
                _shops[(merchantId, sandbox)] = shop = new Shop();
            return shop;
        }
    }

    /// <summary>Counts one request; false when the merchant's quota of the current hour is used up.</summary>
    public bool TryTakeRequest(string merchantId, out DateTime resetAtUtc)
    {
        lock (_usage)
        {
            var now = DateTime.UtcNow;
            if (!_usage.TryGetValue(merchantId, out var usage) || now - usage.Start >= TimeSpan.FromHours(1))
                usage = (now, 0);
            resetAtUtc = usage.Start.AddHours(1);
            int? quota = Quotas.TryGetValue(merchantId, out var own) ? own : null;
            if (usage.Used >= quota)
                return false;
            _usage[merchantId] = (usage.Start, usage.Used + 1);
            return true;
        }
    }
}

/// <summary>One merchant's data in one environment.</summary>
public class Shop
{
    public List<StoredArticle> Articles { get; } = new();
    public List<CdonApiOrder> Orders { get; } = new();
    public int LastOrderNumber { get; set; } = 1000;
}

/// <summary>An article as sent (wire JSON) with its processing state.</summary>
public class StoredArticle
{
    public string Id { get; set; }
    public JObject Data { get; set; }
    public string Action { get; set; }
    public string CorrelationId { get; set; }
    public DateTime ProcessedOnUtc { get; set; }
    public string Sku => CdonHandler.Str(Data["sku"]);
    public List<string> Markets => (Data["markets"] as JArray)?.Select(CdonHandler.Str).ToList() ?? new();
}

/// <summary>Answers one request the way the plug-in's CdonHttpClient calls it.</summary>
public class CdonHandler
{
    public const string InvalidCategoryCode = "unknown_category";
    private static readonly string[] OrderOperations = { "/accept", "/fulfillment", "/cancellation" };

    private readonly HttpContext _context;
    private readonly CdonData _data;
    private Shop _shop;
    private bool _sandbox;
    private IQueryCollection _query;

    public CdonHandler(HttpContext context, CdonData data)
    {
        _context = context;
        _data = data;
    }

    #region Request

    public async Task HandleAsync()
    {
        var path = _context.Request.Path.Value?.TrimStart('/') ?? string.Empty;
        var environment = new[] { (Url: CdonDefaults.SandboxBaseUrl.TrimStart('/'), Sandbox: true), (Url: CdonDefaults.ProductionBaseUrl.TrimStart('/'), Sandbox: false) }
            .OrderByDescending(item => item.Url.Length)
            .FirstOrDefault(item => path.StartsWith(item.Url, StringComparison.Ordinal));
        if (environment.Url is null)
        {
            await WriteAsync(404, Error("Unknown API base address."));
            return;
        }

        // Any non-blank merchant id and token pair is accepted, and the token is never checked
        // against a stored value, so wrong credentials still reach a shop, unlike CDON's live API,
        // which refuses requests whose credentials it does not recognise.
        var (merchantId, token) = ReadCredentials();
        if (string.IsNullOrWhiteSpace(merchantId) || string.IsNullOrWhiteSpace(token))
        {
            _context.Response.Headers.WWWAuthenticate = "Basic";
            await WriteAsync(401, Error("Missing merchant id or API token (Basic authentication)."));
            return;
        }

        if (!_data.TryTakeRequest(merchantId, out var resetAtUtc))
        {
            _context.Response.Headers[CdonDefaults.RateLimitPolicyHeader] = "quota";
            _context.Response.Headers[CdonDefaults.RateLimitQuotaResetHeader] =
                new DateTimeOffset(resetAtUtc).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            await WriteAsync(429, Error("Too many requests: the hourly quota is used up."));
            return;
        }

        JObject body = null;
        using (var reader = new StreamReader(_context.Request.Body, Encoding.UTF8))
        {
            var text = await reader.ReadToEndAsync();
            try
            {
                if (!string.IsNullOrWhiteSpace(text))
                    body = JsonConvert.DeserializeObject<JToken>(text, CdonHttpClient.SerializerSettings) as JObject
                        ?? throw new JsonException("The body is not a JSON object.");
            }
            catch (JsonException exception)
            {
                await WriteAsync(400, Error("Invalid JSON: " + exception.Message));
                return;
            }
        }

        _sandbox = environment.Sandbox;
        _shop = _data.GetShop(merchantId.Trim(), _sandbox);
        _query = _context.Request.Query;
        string json;
        int status;
        lock (_shop)
        {
            object result;
            (status, result) = Route(path[environment.Url.Length..], _context.Request.Method, body);
            json = JsonConvert.SerializeObject(result, CdonHttpClient.SerializerSettings);
        }

        await WriteAsync(status, json);
    }

    private (string MerchantId, string Token) ReadCredentials()
    {
        var header = _context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return (null, null);
        try
        {
            var text = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            var index = text.IndexOf(':');
            return index < 0 ? (text, null) : (text[..index], text[(index + 1)..]);
        }
        catch (FormatException)
        {
            return (null, null);
        }
    }

    private (int, object) Route(string path, string method, JObject body)
    {
        bool Is(string verb) => HttpMethods.Equals(method, verb);

        if (path == CdonDefaults.ArticlesBulkPath && Is("POST"))
            return CreateArticles(body);
        if (path == CdonDefaults.ArticlesBulkPath && Is("PUT"))
            return UpdateArticles(body);
        if (path == CdonDefaults.StatusesBySkuPath && Is("POST"))
            return GetStatuses(body);
        if (path == CdonDefaults.ArticlesPath && Is("GET"))
            return ListArticles();
        if (path == CdonDefaults.OrdersPath && Is("GET"))
            return ListOrders();
        if (path == CdonDefaults.OrdersPath && Is("POST"))
            return CreateTestOrder(body);
        if (path == CdonDefaults.CarrierCodesPath && Is("GET"))
            return (200, GetCarrierServices());
        if (path == CdonDefaults.ShippingConfigurationsPath && Is("GET"))
            return (200, GetShippingConfigurations());

        var categoriesRoute = Regex.Match(path, "^" + Regex.Escape(CdonDefaults.CategoriesPath)
            .Replace(@"\{0}", "(?<market>[^/]+)").Replace(@"\{1}", "(?<language>[^/]+)") + "$");
        if (categoriesRoute.Success && Is("GET"))
            return categoriesRoute.Groups["market"].Success && CdonDefaults.GetMarket(categoriesRoute.Groups["market"].Value) is null
                ? (404, Error("Unknown market."))
                : (200, _data.Categories);

        var prefixed = new (string Prefix, Func<string, (int, object)> Handle)[]
            {
                (CdonDefaults.ArticleBySkuPath, sku => Is("GET") ? GetArticleBySku(sku) : NotAllowed()),
                (CdonDefaults.ArticlesPath + "/id/", id => Is("GET") ? GetArticleById(id) : NotAllowed()),
                (CdonDefaults.OrderPath, rest => HandleOrder(rest, method, body))
            }
            .OrderByDescending(route => route.Prefix.Length)
            .FirstOrDefault(route => path.StartsWith(route.Prefix, StringComparison.Ordinal) && path.Length > route.Prefix.Length);

        return prefixed.Handle?.Invoke(path[prefixed.Prefix.Length..]) ?? (404, Error("Unknown endpoint."));
    }

    private async Task WriteAsync(int status, object body)
    {
        _context.Response.StatusCode = status;
        _context.Response.ContentType = "application/json; charset=utf-8";
        _context.Response.Headers["X-Request-ID"] = Guid.NewGuid().ToString();
        await _context.Response.WriteAsync(body as string ?? JsonConvert.SerializeObject(body, CdonHttpClient.SerializerSettings));
    }

    private static JObject Error(string message)
    {
        return new JObject { ["description"] = message, ["errorMessage"] = message };
    }

    private static (int, object) NotAllowed() => (405, Error("Method not allowed."));

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    internal static string Str(JToken token) => token is JValue { Type: JTokenType.String } value ? (string)value : null;

    private static decimal? Number(JToken token) =>
        token is JValue { Type: JTokenType.Integer or JTokenType.Float } value ? value.ToObject<decimal>() : null;

    private int ReadInt(string name, int fallback, int min, int max) =>
        int.TryParse(_query[name], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? Math.Clamp(value, min, max) : fallback;

    #endregion

    #region Articles

    private StoredArticle Find(string sku) => string.IsNullOrEmpty(sku) ? null
        : _shop.Articles.FirstOrDefault(article => string.Equals(article.Sku, sku, StringComparison.OrdinalIgnoreCase));

    private void Process(StoredArticle article, string action)
    {
        article.Action = action;
        article.CorrelationId = NewId();
        article.ProcessedOnUtc = DateTime.UtcNow.Add(_data.ProcessingDelay);
    }

    private static BulkError BulkError(string field, string message) => new() { Message = message, Field = [field] };

    private static void ValidateLength(JToken token, string field, int min, int max, bool required, List<BulkError> errors)
    {
        var value = Str(token);
        if (value is null ? required || token is not null : value.Length < min || value.Length > max)
            errors.Add(BulkError(field, $"{field} must be a string of {min}-{max} characters"));
    }

    private static void ValidateUrl(JToken token, string field, List<BulkError> errors)
    {
        var value = Str(token);
        if (value is null || value.Length > CdonDefaults.MaxImageUrlLength ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            errors.Add(BulkError(field, $"{field} must be an http(s) URL of at most {CdonDefaults.MaxImageUrlLength} characters"));
    }

    private static void ValidateQuantity(JToken token, List<BulkError> errors)
    {
        if (token is not JValue { Type: JTokenType.Integer } value || (long)value < 0 || (long)value > CdonDefaults.MaxStock)
            errors.Add(BulkError("quantity", $"quantity must be an integer of 0-{CdonDefaults.MaxStock}"));
    }

    private static void ValidateTexts(JToken token, string field, int min, int max, List<BulkError> errors)
    {
        if (token is not JArray { Count: > 0 } texts)
        {
            errors.Add(BulkError(field, $"{field} is required"));
            return;
        }

        foreach (var text in texts)
        {
            if (string.IsNullOrWhiteSpace(Str((text as JObject)?["language"])))
                errors.Add(BulkError(field, $"{field} needs a language"));
            ValidateLength((text as JObject)?["value"] ?? JValue.CreateNull(), field, min, max, true, errors);
        }
    }

    private static void ValidatePrices(JToken token, IList<string> markets, bool everyMarket, List<BulkError> errors)
    {
        if (token is not JArray { Count: > 0 } prices)
        {
            errors.Add(BulkError("price", "price is required"));
            return;
        }

        foreach (var price in prices)
        {
            var market = Str((price as JObject)?["market"]);
            var value = (price as JObject)?["value"] as JObject;
            var currency = CdonDefaults.GetMarket(market)?.CurrencyCode;
            if (!markets.Contains(market, StringComparer.OrdinalIgnoreCase))
                errors.Add(BulkError("price", $"price market {market} is not a market of the article"));
            else if (!(Number(value?["amount_including_vat"]) > 0))
                errors.Add(BulkError("price", $"price of market {market} needs an amount_including_vat above 0"));
            else if (!string.Equals(Str(value?["currency"]), currency, StringComparison.OrdinalIgnoreCase))
                errors.Add(BulkError("price", $"price of market {market} must be in {currency}"));
            else if (value?["vat_rate"] is { Type: not JTokenType.Null } rate && Number(rate) is not (>= 0 and < 1))
                errors.Add(BulkError("price", $"vat_rate of market {market} must be a fraction"));
        }

        foreach (var market in markets.Where(market => everyMarket && !prices.Any(price => string.Equals(Str(price["market"]), market, StringComparison.OrdinalIgnoreCase))))
            errors.Add(BulkError("price", $"price of market {market} is missing"));
    }

    /// <summary>The synchronous checks of an article (create) or of an update action's body.</summary>
    private static List<BulkError> ValidateArticle(JObject article, bool create)
    {
        var errors = new List<BulkError>();
        if (create)
        {
            ValidateLength(article["sku"], "sku", 1, CdonDefaults.MaxSkuLength, true, errors);
            ValidateQuantity(article["quantity"], errors);
        }
        else
        {
            foreach (var field in new[] { "price", "quantity" }.Where(field => article[field] is not null))
                errors.Add(BulkError(field, $"{field} is not allowed in an article update"));
        }

        var status = Str(article["status"]);
        if (status != CdonDefaults.ArticleStatusForSale && status != CdonDefaults.ArticleStatusPaused)
            errors.Add(BulkError("status", "status is missing or unknown"));

        ValidateUrl(article["main_image"], "main_image", errors);
        if (article["images"] is JArray images)
        {
            if (images.Count > CdonDefaults.MaxImages)
                errors.Add(BulkError("images", $"images holds at most {CdonDefaults.MaxImages} URLs"));
            foreach (var image in images)
                ValidateUrl(image, "images", errors);
        }

        var markets = (article["markets"] as JArray)?.Select(Str).ToList() ?? new List<string>();
        if (!markets.Any() || markets.Any(market => CdonDefaults.GetMarket(market) is null))
            errors.Add(BulkError("markets", "markets must list known market codes"));

        ValidateTexts(article["title"], "title", CdonDefaults.MinTitleLength, CdonDefaults.MaxTitleLength, errors);
        ValidateTexts(article["description"], "description", CdonDefaults.MinDescriptionLength, CdonDefaults.MaxDescriptionLength, errors);

        var shippingTimes = article["shipping_time"] as JArray;
        foreach (var market in markets)
        {
            var time = shippingTimes?.OfType<JObject>().FirstOrDefault(item => string.Equals(Str(item["market"]), market, StringComparison.OrdinalIgnoreCase));
            var (min, max) = (Number(time?["min"]), Number(time?["max"]));
            if (min is null || max is null || min < 0 || max < 1 || min > max || max > CdonDefaults.MaxShippingDays)
                errors.Add(BulkError("shipping_time", $"shipping_time of market {market} needs min and max days of 0-{CdonDefaults.MaxShippingDays}"));
        }

        if (create)
            ValidatePrices(article["price"], markets, true, errors);

        ValidateLength(article["parent_sku"], "parent_sku", 1, CdonDefaults.MaxSkuLength, false, errors);
        ValidateLength(article["brand"], "brand", 1, CdonDefaults.MaxBrandLength, false, errors);
        ValidateLength(article["gtin"], "gtin", 1, 13, false, errors);
        ValidateLength(article["category"], "category", 1, 10, false, errors);

        return errors;
    }

    /// <summary>CDON's asynchronous check: the article type (category) must exist.</summary>
    private string GetProcessingError(StoredArticle article)
    {
        var category = Str(article.Data["category"]);
        return category is null || _data.Categories.Any(item => item.Id.ToString(CultureInfo.InvariantCulture) == category)
            ? null
            : InvalidCategoryCode;
    }

    private (int, object) CreateArticles(JObject body)
    {
        if (body?["articles"] is not JArray items || items.Count > CdonDefaults.BulkBatchSize)
            return (400, Error($"articles must hold 1-{CdonDefaults.BulkBatchSize} articles."));

        var response = new BulkResponse { BatchId = NewId(), Success = new(), Failed = new() };
        foreach (var item in items)
        {
            var article = item as JObject ?? new JObject();
            var sku = Str(article["sku"]);
            var errors = ValidateArticle(article, true);
            if (Find(sku) is not null)
                errors.Add(BulkError("sku", CdonDefaults.AlreadyExistsText));

            if (errors.Any())
            {
                response.Failed.Add(new BulkFailedItem { Sku = sku, Errors = errors });
                continue;
            }

            var stored = new StoredArticle { Id = NewId(), Data = (JObject)article.DeepClone() };
            Process(stored, null);
            _shop.Articles.Add(stored);
            response.Success.Add(new BulkSuccessItem { Id = stored.Id, Sku = sku });
        }

        return (202, response);
    }

    private (int, object) UpdateArticles(JObject body)
    {
        if (body?["actions"] is not JArray actions || actions.Count > CdonDefaults.BulkBatchSize)
            return (400, Error($"actions must hold 1-{CdonDefaults.BulkBatchSize} actions."));

        var response = new BulkResponse { BatchId = NewId(), Success = new(), Failed = new() };
        foreach (var entry in actions.Select(item => item as JObject ?? new JObject()))
        {
            var (sku, action, actionBody) = (Str(entry["sku"]), Str(entry["action"]), entry["body"] as JObject);
            var article = Find(sku);
            var errors = new List<BulkError>();
            if (article is null)
                errors.Add(BulkError("sku", CdonDefaults.ArticleNotFoundText));
            else if (action == CdonDefaults.ActionUpdateArticle)
            {
                errors.AddRange(actionBody is null ? [BulkError("body", "body is required")] : ValidateArticle(actionBody, false));
                if (!errors.Any())
                {
                    var data = (JObject)actionBody.DeepClone();
                    foreach (var field in new[] { "sku", "price", "quantity" })
                        data[field] = article.Data[field];
                    article.Data = data;
                }
            }
            else if (action == CdonDefaults.ActionUpdatePrice)
            {
                ValidatePrices(actionBody?["price"], article.Markets, false, errors);
                if (!errors.Any())
                {
                    var prices = (JArray)article.Data["price"];
                    foreach (var price in (JArray)actionBody["price"])
                    {
                        prices.Where(old => string.Equals(Str(old["market"]), Str(price["market"]), StringComparison.OrdinalIgnoreCase)).ToList().ForEach(old => old.Remove());
                        prices.Add(price.DeepClone());
                    }
                }
            }
            else if (action == CdonDefaults.ActionUpdateQuantity)
            {
                ValidateQuantity(actionBody?["quantity"], errors);
                if (!errors.Any())
                    article.Data["quantity"] = actionBody["quantity"].DeepClone();
            }
            else if (action == CdonDefaults.ActionDeleteArticle)
                _shop.Articles.Remove(article);
            else
                errors.Add(BulkError("action", "Unknown action."));

            if (errors.Any())
            {
                response.Failed.Add(new BulkFailedItem { Sku = sku, Action = action, Errors = errors });
                continue;
            }

            if (action != CdonDefaults.ActionDeleteArticle)
                Process(article, action);
            response.Success.Add(new BulkSuccessItem { Sku = sku, Action = action });
        }

        return (202, response);
    }

    private (int, object) GetStatuses(JObject body)
    {
        if (body?["skus"] is not JArray skus || skus.Count > CdonDefaults.StatusBatchSize)
            return (400, Error($"skus must hold 1-{CdonDefaults.StatusBatchSize} SKUs."));

        var now = DateTime.UtcNow;
        var statuses = skus.Select(Str).Select(sku =>
        {
            var article = Find(sku);
            if (article is null)
                return new ArticleStatusDetail { Sku = sku, Action = "NOT_REPORTED" };

            var processed = now >= article.ProcessedOnUtc;
            var error = processed ? GetProcessingError(article) : null;
            return new ArticleStatusDetail
            {
                CorrelationId = article.CorrelationId,
                ArticleId = article.Id,
                Sku = article.Sku,
                Action = article.Action,
                Markets = article.Markets.Select(market => new MarketStatus
                {
                    Market = market,
                    Status = !processed ? CdonDefaults.ProcessingStatusPending
                        : error is null ? CdonDefaults.ProcessingStatusOk : CdonDefaults.ProcessingStatusFailed,
                    ErrorCode = error
                }).ToList()
            };
        }).ToList();

        return (200, new SkuStatusResponse { Statuses = statuses });
    }

    private static V1Article ToV1Article(StoredArticle article)
    {
        return new V1Article
        {
            Id = article.Id,
            Sku = article.Sku,
            ParentSku = Str(article.Data["parent_sku"]),
            Gtin = Str(article.Data["gtin"]),
            Status = Str(article.Data["status"]),
            Quantity = (int?)Number(article.Data["quantity"]) ?? 0,
            Price = (article.Data["price"] as JArray ?? new JArray()).OfType<JObject>().Select(price => new V1Price
            {
                Market = Str(price["market"]),
                Value = new V1PriceValue
                {
                    Amount = Number((price["value"] as JObject)?["amount_including_vat"])?.ToString("0.00", CultureInfo.InvariantCulture),
                    Currency = Str((price["value"] as JObject)?["currency"])
                }
            }).ToList()
        };
    }

    private (int, object) ListArticles()
    {
        var limit = ReadInt("limit", 100, 1, CdonDefaults.ArticlesPageSize);
        var page = ReadInt("page", 1, 1, int.MaxValue);
        var forSale = string.Equals(_query["forSale"], "true", StringComparison.OrdinalIgnoreCase);
        return (200, _shop.Articles
            .Where(article => !forSale || Str(article.Data["status"]) == CdonDefaults.ArticleStatusForSale)
            .Skip((page - 1) * limit).Take(limit)
            .Select(ToV1Article).ToList());
    }

    private (int, object) GetArticleBySku(string sku)
    {
        var article = Find(sku);
        return article is null
            ? (404, Error(CdonDefaults.ArticleNotFoundText))
            : (200, new V1ArticleWrapper { Content = new V1ArticleContent { Article = ToV1Article(article) } });
    }

    private (int, object) GetArticleById(string id)
    {
        var article = _shop.Articles.FirstOrDefault(item => item.Id == id);
        return article is null ? (404, Error(CdonDefaults.ArticleNotFoundText)) : (200, ToV1Article(article));
    }

    #endregion

    #region Orders

    private (int, object) ListOrders()
    {
        var state = _query["state"].ToString();
        var limit = ReadInt("limit", 100, 1, CdonDefaults.OrdersPageSize);
        var page = ReadInt("page", 1, 1, int.MaxValue);
        return (200, _shop.Orders
            .Where(order => string.IsNullOrEmpty(state) || string.Equals(order.State, state, StringComparison.OrdinalIgnoreCase))
            .Skip((page - 1) * limit).Take(limit)
            .ToList());
    }

    /// <summary>A sandbox test order for a stored article, as a customer would place it.</summary>
    private (int, object) CreateTestOrder(JObject body)
    {
        if (!_sandbox)
            return (403, Error("Test orders can only be created in the sandbox."));

        var article = _shop.Articles.FirstOrDefault(item => item.Id == Str(body?["article_id"]));
        if (article is null)
            return (404, Error(CdonDefaults.ArticleNotFoundText));

        var quantity = (int?)Number(body["quantity"]) ?? 1;
        if (quantity < 1 || quantity > CdonDefaults.TestOrderMaxQuantity)
            return (400, Error($"quantity must be 1-{CdonDefaults.TestOrderMaxQuantity}."));

        var marketCode = article.Markets.FirstOrDefault();
        var price = (article.Data["price"] as JArray)?.OfType<JObject>()
            .FirstOrDefault(item => string.Equals(Str(item["market"]), marketCode, StringComparison.OrdinalIgnoreCase))?["value"] as JObject;
        var market = CdonDefaults.GetMarket(marketCode);
        var amount = (Number(price?["amount_including_vat"]) ?? 0) * quantity;
        var vatRate = Number(price?["vat_rate"]) ?? 0.25m;
        OrderPrice Price() => new()
        {
            Amount = amount,
            VatAmount = Math.Round(amount - amount / (1 + vatRate), 2),
            VatRate = vatRate,
            Currency = Str(price?["currency"]) ?? market?.CurrencyCode
        };

        var now = DateTime.UtcNow;
        var order = new CdonApiOrder
        {
            Id = NewId(),
            ArticleId = article.Id,
            ArticleSku = article.Sku,
            CustomerOrderId = (++_shop.LastOrderNumber).ToString(CultureInfo.InvariantCulture),
            Title = Str((article.Data["title"] as JArray)?.FirstOrDefault()?["value"]),
            Quantity = quantity,
            Market = marketCode,
            State = CdonDefaults.OrderStateCreated,
            Price = Price(),
            TotalPrice = Price(),
            ShippingAddress = new ShippingAddress
            {
                FirstName = "Test",
                LastName = "Customer " + _shop.LastOrderNumber,
                StreetAddress = "Test street 1",
                City = "Test city",
                PostalCode = "12345",
                Country = market?.CountryName,
                PhoneNumber = "0000000000"
            },
            CreatedAt = Stamp(now),
            UpdatedAt = Stamp(now),
            FulfillmentDeadline = Stamp(now.AddDays(5)),
            TrackingInformation = new()
        };
        _shop.Orders.Add(order);

        return (201, new TestOrderResponse { Id = order.Id });
    }

    private (int, object) HandleOrder(string rest, string method, JObject body)
    {
        var operation = OrderOperations.FirstOrDefault(item => rest.EndsWith(item, StringComparison.Ordinal));
        var id = operation is null ? rest : rest[..^operation.Length];
        var order = _shop.Orders.FirstOrDefault(item => item.Id == id);
        if (order is null)
            return (404, Error("Order not found."));
        if (operation is null)
            return HttpMethods.IsGet(method) ? (200, order) : NotAllowed();
        if (!HttpMethods.IsPut(method))
            return NotAllowed();

        var state = order.State;
        var pastDeadline = DateTime.TryParse(order.FulfillmentDeadline, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var deadline) && deadline < DateTime.UtcNow;
        var refusal = state == CdonDefaults.OrderStateFulfilled ? CdonDefaults.AlreadyFulfilledText
            : state == CdonDefaults.OrderStateNotFulfilled ? CdonDefaults.AlreadyCancelledText
            : operation == "/accept" && state == CdonDefaults.OrderStateAccepted ? CdonDefaults.AlreadyAcceptedText
            : operation == "/cancellation" && state == CdonDefaults.OrderStateAccepted ? CdonDefaults.AlreadyAcceptedText
            : operation != "/cancellation" && pastDeadline ? CdonDefaults.PastDeadlineText
            : null;
        if (refusal is not null)
            return (403, Error(refusal));

        if (operation == "/fulfillment")
        {
            var tracking = body?["tracking_information"] as JArray ?? new JArray();
            if (tracking.Any(item => string.IsNullOrWhiteSpace(Str(item["tracking_number"]))))
                return (400, Error("tracking_number is required for each tracking_information entry."));
            order.TrackingInformation = tracking.Select(item => new TrackingInformation
            {
                CarrierName = Str(item["carrier_name"]),
                TrackingNumber = Str(item["tracking_number"])
            }).ToList();
        }

        order.State = operation switch
        {
            "/accept" => CdonDefaults.OrderStateAccepted,
            "/fulfillment" => CdonDefaults.OrderStateFulfilled,
            _ => CdonDefaults.OrderStateNotFulfilled
        };
        order.UpdatedAt = Stamp(DateTime.UtcNow);

        return (200, new DescriptionResponse { Description = $"Order {order.Id} changed from {state} to {order.State}." });
    }

    #endregion

    #region Shipping

    private static List<CarrierService> GetCarrierServices()
    {
        return CdonDefaults.CommonCarrierNames
            .Select(name => new CarrierService { Code = name.ToUpperInvariant().Replace(' ', '_'), Name = name })
            .ToList();
    }

    private static List<ShippingConfiguration> GetShippingConfigurations()
    {
        var carrier = GetCarrierServices().First();
        return CdonDefaults.Markets.Select((market, index) => new ShippingConfiguration
        {
            Id = (index + 1).ToString(CultureInfo.InvariantCulture),
            Market = market.Code,
            ShippingConfigName = $"{carrier.Name} {market.CountryName}",
            CarrierServiceCode = carrier.Code,
            ShowByDefault = true
        }).ToList();
    }

    #endregion
}
