/*
 * Holds fixed settings as static members of CdonDefaults: names, API paths, header names, task
 * schedules, paging and batch sizes, content limits, order states and admin view paths. Most
 * strings come from StringTable.Get by numeric key. Expression-bodied properties repeat that
 * lookup on every read, while the array properties are built once when the type initializes and
 * are then shared by all readers. Three helpers turn outside input into values these tables hold:
 * GetMarket finds a market by code, MapLanguageCulture reduces a culture name to a known language
 * string, and MapPropertyName normalizes a property name and keeps it only if it is a free-text
 * property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Marketplace.Cdon
{
    public class CdonDefaults
    {
        /// <summary>
        /// Every read calls StringTable.Get again; the task names below and both method-name
        /// aliases further down are built from this value.
        /// </summary>
        public static string SystemName => StringTable.Get($"", 57468);

        public static string ResourcePrefix => StringTable.Get($"", 59051);

        public static string ConfigurationRouteName => StringTable.Get($"", 58300);

        /// <summary>
        /// Each tuple pairs a task name, formed as prefix + SystemName + suffix, with a schedule
        /// string and an interval in seconds: 600 s is 10 minutes, the same as SendShipmentsTask,
        /// while UploadArticlesTask uses 1800 s (30 minutes) and SyncPriceStockTask uses 900 s (15
        /// minutes).
        /// </summary>
        public static (string SystemName, string Schedule, int Seconds) ImportOrdersTask
            => (StringTable.Get($"", 60659) + SystemName + StringTable.Get($"", 62864), StringTable.Get($"", 60342), 600);

        public static (string SystemName, string Schedule, int Seconds) SendShipmentsTask
            => (StringTable.Get($"", 63197) + SystemName + StringTable.Get($"", 58242), StringTable.Get($"", 61918), 600);

        public static (string SystemName, string Schedule, int Seconds) UploadArticlesTask
            => (StringTable.Get($"", 58370) + SystemName + StringTable.Get($"", 61608), StringTable.Get($"", 58217), 1800);

        public static (string SystemName, string Schedule, int Seconds) SyncPriceStockTask
            => (StringTable.Get($"", 58704) + SystemName + StringTable.Get($"", 59264), StringTable.Get($"", 59488), 900);

        /// <summary>
        /// Resolves to the same value as SystemName, as does
        /// ShippingRateComputationMethodSystemName, so one name serves all three roles.
        /// </summary>
        public static string PaymentMethodSystemName => SystemName;

        public static string ShippingRateComputationMethodSystemName => SystemName;

        public static string ProductionBaseUrl => StringTable.Get($"", 62089);

        public static string SandboxBaseUrl => StringTable.Get($"", 58041);

        public static string MerchantCenterUrl => StringTable.Get($"", 62941);

        /// <summary>
        /// Formatted with the invariant culture so the decimal 1m renders as "1" whatever the
        /// server culture; the table's format string receives SystemName, that 1 and a second table
        /// string as format arguments 0, 1 and 2.
        /// </summary>
        public static string UserAgent => string.Format(CultureInfo.InvariantCulture, StringTable.Get($"", 58548), SystemName, 1m, StringTable.Get($"", 62408));

        public static int RequestTimeoutSeconds => 60;

        /// <summary>
        /// Three attempts mean at most two retries after the first request; MaxRetryDelay below is
        /// a separate 20-second value, distinct from the minutes-to-hours RetryDelays list.
        /// </summary>
        public static int MaxAttemptsPerRequest => 3;

        public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(20);

        public static int MaxLoggedBodyLength => 100000;

        public static string RateLimitErrorCode => StringTable.Get($"", 59624);

        public static string RateLimitPolicyHeader => StringTable.Get($"", 58584);

        public static string RateLimitBurstResetHeader => StringTable.Get($"", 63712);

        public static string RateLimitQuotaResetHeader => StringTable.Get($"", 60878);

        public static string ArticlesBulkPath => StringTable.Get($"", 62839);

        public static string ArticlesPath => StringTable.Get($"", 60446);

        public static string ArticleBySkuPath => StringTable.Get($"", 59743);

        public static string StatusesBySkuPath => StringTable.Get($"", 62552);

        public static string CategoriesPath => StringTable.Get($"", 58864);

        public static string OrdersPath => StringTable.Get($"", 62189);

        public static string OrderPath => StringTable.Get($"", 62042);

        public static string CarrierCodesPath => StringTable.Get($"", 60404);

        public static string ShippingConfigurationsPath => StringTable.Get($"", 59125);

        public static string CategoryTreeLanguage => StringTable.Get($"", 58793);

        public static int CategoryTreeCacheTime => 1440;

        /// <summary>
        /// A new CacheKey is created on each read and is registered under CacheKeyPrefix, so
        /// removing cache entries by that prefix also covers this key. CacheKeyPrefix is
        /// expression-bodied, so reading it here works even though it is declared later.
        /// </summary>
        public static CacheKey CategoryTreeCacheKey => new CacheKey(StringTable.Get($"", 63399), CacheKeyPrefix);

        public static string CacheKeyPrefix => StringTable.Get($"", 58234);

        public static int BulkBatchSize => 100;

        public static int StatusBatchSize => 100;

        /// <summary>
        /// Paired with MaxArticlePagesPerLink, pages of 1000 rows and at most 20 pages give a bound
        /// of 20 × 1000 = 20,000 articles when both limits apply together.
        /// </summary>
        public static int ArticlesPageSize => 1000;

        public static int MaxArticlePagesPerLink => 20;

        public static int OrdersPageSize => 100;

        /// <summary>
        /// With OrdersPageSize of 100, twenty pages bound one pass at 20 × 100 = 2,000 orders.
        /// </summary>
        public static int MaxOrderPagesPerRun => 20;

        public static int ReconcilePerRun => 100;

        public static int AutoEnqueuePerRun => 1000;

        public static int StatusRefreshPerRun => 200;

        public static int MaxSkuReadsPerRefresh => 50;

        public static TimeSpan StatusRefreshInterval => TimeSpan.FromHours(24);

        public static TimeSpan SubmittedRefreshDelay => TimeSpan.FromMinutes(5);

        public static int ShipmentBatchSize => 100;

        public static int MaxRowsPerAdminRequest => 50;

        public static int PriceStockPageSize => 500;

        public static int MaxStock => 500000;

        /// <summary>
        /// The default window of 2 to 5 days stays inside this 21-day cap, and the minimum does not
        /// exceed the maximum; keep both true when changing any of the three.
        /// </summary>
        public static int MaxShippingDays => 21;

        public static int DefaultShippingTimeMin => 2;

        public static int DefaultShippingTimeMax => 5;

        /// <summary>
        /// Content bounds as plain counts: titles run from 5 to 150 characters and descriptions
        /// from 10 to 4096, and an article may have up to 10 images, each with a URL of at most
        /// 1500 characters.
        /// </summary>
        public static int MinTitleLength => 5;

        public static int MaxTitleLength => 150;

        public static int MinDescriptionLength => 10;

        public static int MaxDescriptionLength => 4096;

        public static int MaxImages => 10;

        public static int MaxImageUrlLength => 1500;

        public static int MaxSkuLength => 64;

        public static int MaxBrandLength => 50;

        public static int MaxMpnLength => 250;

        public static int MaxPropertyValueLength => 36;

        public static int MaxVariationalProperties => 2;

        public static int TestOrderMaxQuantity => 50;

        /// <summary>
        /// Built once during type initialization from seven table keys; the array instance is
        /// shared, so writing into one of its slots changes what every other reader sees.
        /// </summary>
        public static string[] StatusErrorCodes { get; } = new[]
        {
            StringTable.Get($"", 60651),
            StringTable.Get($"", 59125),
            StringTable.Get($"", 57345),
            StringTable.Get($"", 61509),
            StringTable.Get($"", 63017),
            StringTable.Get($"", 60277),
            StringTable.Get($"", 62101)
        };

        /// <summary>
        /// MapPropertyName returns a name only when it is found in this array by an ordinal
        /// comparison. Apart from its two renamed values, a name can therefore match only an entry
        /// that is lowercase with no spaces or hyphens.
        /// </summary>
        public static string[] FreeTextProperties { get; } = new[]
        {
            StringTable.Get($"", 57809),
            StringTable.Get($"", 58630),
            StringTable.Get($"", 58302),
            StringTable.Get($"", 58653),
            StringTable.Get($"", 60634),
            StringTable.Get($"", 60721),
            StringTable.Get($"", 57963)
        };

        /// <summary>
        /// Four market entries. In each, the first two arguments use the same key, and the last
        /// argument uses the same key as the matching entry of Languages; the fifth Languages entry
        /// has no market.
        /// </summary>
        public static IReadOnlyList<CdonMarketInfo> Markets { get; } = new[]
        {
            new CdonMarketInfo(StringTable.Get($"", 58202), StringTable.Get($"", 58202), StringTable.Get($"", 59379), StringTable.Get($"", 59460), StringTable.Get($"", 60095)),
            new CdonMarketInfo(StringTable.Get($"", 58220), StringTable.Get($"", 58220), StringTable.Get($"", 61208), StringTable.Get($"", 63577), StringTable.Get($"", 63287)),
            new CdonMarketInfo(StringTable.Get($"", 61130), StringTable.Get($"", 61130), StringTable.Get($"", 59979), StringTable.Get($"", 62591), StringTable.Get($"", 60459)),
            new CdonMarketInfo(StringTable.Get($"", 57562), StringTable.Get($"", 57562), StringTable.Get($"", 62135), StringTable.Get($"", 62886), StringTable.Get($"", 61899))
        };

        /// <summary>
        /// InternationalEnglish reads the last entry through index-from-end, so appending a
        /// language changes that value.
        /// </summary>
        public static string[] Languages { get; } = new[]
        {
            StringTable.Get($"", 60095),
            StringTable.Get($"", 63287),
            StringTable.Get($"", 60459),
            StringTable.Get($"", 61899),
            StringTable.Get($"", 60007)
        };

        /// <summary>
        /// Trims the code and compares it case-insensitively under the invariant culture, so " ab "
        /// matches a market whose Code is "AB". A null code makes every Equals call false, and like
        /// no match it yields null from FirstOrDefault.
        /// </summary>
        public static CdonMarketInfo GetMarket(string code)
            => Markets.FirstOrDefault(market => market.Code.Equals(code?.Trim(), StringComparison.InvariantCultureIgnoreCase));

        public static string MapLanguageCulture(string culture)
        {
            // Null, empty or whitespace input returns null before any lookup.
            if (string.IsNullOrWhiteSpace(culture))
                return null;

            // An exact match, ignoring case and surrounding spaces, returns the Languages entry
            // itself, so the caller gets the table's own spelling rather than its own input.
            var language = Languages.FirstOrDefault(candidate => candidate.Equals(culture.Trim(), StringComparison.InvariantCultureIgnoreCase));
            if (language != null)
                return language;

            // Otherwise only the part before the first hyphen counts, lowercased: "Ab-CD" becomes
            // "ab", and input with no hyphen is used whole. That prefix is then compared ordinally
            // with each key's string, the three-way test below maps several prefixes to one
            // result, and anything unmatched returns null.
            var prefix = culture.Trim().Split('-')[0].ToLowerInvariant();
            if (prefix == StringTable.Get($"", 63065))
                return StringTable.Get($"", 62873);
            if (prefix == StringTable.Get($"", 60977))
                return StringTable.Get($"", 59458);
            if (prefix == StringTable.Get($"", 63287))
                return StringTable.Get($"", 57576);
            if (prefix == StringTable.Get($"", 58997) || prefix == StringTable.Get($"", 61260) || prefix == StringTable.Get($"", 60799))
                return StringTable.Get($"", 61164);
            if (prefix == StringTable.Get($"", 63148))
                return StringTable.Get($"", 63505);

            return null;
        }

        public static string ArticleStatusForSale => StringTable.Get($"", 58256);

        public static string ArticleStatusPaused => StringTable.Get($"", 59186);

        public static string ProcessingStatusOk => StringTable.Get($"", 60023);

        public static string ProcessingStatusFailed => StringTable.Get($"", 62034);

        public static string ProcessingStatusPending => StringTable.Get($"", 59450);

        public static string ErrorArticleDoesNotExist => StringTable.Get($"", 61861);

        public static string ActionUpdateArticle => StringTable.Get($"", 58657);

        public static string ActionUpdatePrice => StringTable.Get($"", 58289);

        public static string ActionUpdateQuantity => StringTable.Get($"", 59303);

        public static string ActionDeleteArticle => StringTable.Get($"", 62767);

        public static string ConditionClassificationName => StringTable.Get($"", 61177);

        public static string ConditionNew => StringTable.Get($"", 58614);

        public static string ShippedFromEu => StringTable.Get($"", 61734);

        public static string ShippedFromNonEu => StringTable.Get($"", 60580);

        public static string AlreadyExistsText => StringTable.Get($"", 60060);

        public static string ArticleNotFoundText => StringTable.Get($"", 62069);

        public static string SkippedProductMarkerPrefix => StringTable.Get($"", 62243);

        public static string MapPropertyName(string nopName)
        {
            if (string.IsNullOrWhiteSpace(nopName))
                return null;

            // Trims, lowercases, then turns spaces and hyphens into underscores, so " Foo Bar-Baz
            // " becomes "foo_bar_baz".
            var formatted = nopName.Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
            // Two normalized names are swapped for other table strings before the membership
            // check, so those results need not resemble the input.
            formatted = formatted == StringTable.Get($"", 59165) ? StringTable.Get($"", 63035)
                : formatted == StringTable.Get($"", 62893) ? StringTable.Get($"", 59867)
                : formatted;

            // Names outside FreeTextProperties give null, as does blank input, so callers get
            // either a listed property name or null.
            return FreeTextProperties.Contains(formatted) ? formatted : null;
        }

        public static string OrderStateCreated => StringTable.Get($"", 63649);

        public static string OrderStateAccepted => StringTable.Get($"", 60239);

        public static string OrderStateFulfilled => StringTable.Get($"", 58831);

        public static string OrderStateNotFulfilled => StringTable.Get($"", 60769);

        /// <summary>
        /// Built once at type initialization from the two state properties, which are
        /// expression-bodied and so already readable here; the fulfilled and not-fulfilled states
        /// are left out of this array.
        /// </summary>
        public static string[] OpenStates { get; } = new[]
        {
            OrderStateCreated,
            OrderStateAccepted
        };

        public static string AlreadyAcceptedText => StringTable.Get($"", 60082);

        public static string AlreadyFulfilledText => StringTable.Get($"", 62801);

        public static string AlreadyCancelledText => StringTable.Get($"", 59317);

        public static string PastDeadlineText => StringTable.Get($"", 62456);

        public static string DefaultVirtualCustomerEmail => StringTable.Get($"", 57756);

        public static string CustomerRoleSystemName => StringTable.Get($"", 62101);

        public static string CustomerRoleName => StringTable.Get($"", 58019);

        public static string VirtualProductSku => StringTable.Get($"", 60374);

        public static string VirtualProductName => StringTable.Get($"", 62024);

        public static string UnknownProductSkuPrefix => StringTable.Get($"", 62179);

        public static string ShippingMethodPrefix => StringTable.Get($"", 60378);

        public static string PiiRemovedText => StringTable.Get($"", 57870);

        public static int PiiCleanupBatchSize => 500;

        public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

        public static string[] CommonCarrierNames { get; } = new[]
        {
            StringTable.Get($"", 63613),
            StringTable.Get($"", 62678),
            StringTable.Get($"", 61241),
            StringTable.Get($"", 59725),
            StringTable.Get($"", 59538),
            StringTable.Get($"", 58061),
            StringTable.Get($"", 60013),
            StringTable.Get($"", 57977),
            StringTable.Get($"", 60752),
            StringTable.Get($"", 57673),
            StringTable.Get($"", 58201),
            StringTable.Get($"", 61588),
            StringTable.Get($"", 58991),
            StringTable.Get($"", 61365),
            StringTable.Get($"", 60319),
            StringTable.Get($"", 62772)
        };

        /// <summary>
        /// Nine increasing steps from 5 minutes to 24 hours; taken in order they add up to 51 hours
        /// 50 minutes (5 + 15 + 30 minutes, then 1 + 2 + 4 + 8 + 12 + 24 hours).
        /// </summary>
        public static TimeSpan[] RetryDelays { get; } = new[]
        {
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(15),
            TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1),
            TimeSpan.FromHours(2),
            TimeSpan.FromHours(4),
            TimeSpan.FromHours(8),
            TimeSpan.FromHours(12),
            TimeSpan.FromHours(24)
        };

        public static string GenericAttributePrefix => StringTable.Get($"", 58688);

        public static string HideGeneralBlock => StringTable.Get($"", 60606);

        public static string HideTasksBlock => StringTable.Get($"", 63045);

        public static string HideLicenseBlock => StringTable.Get($"", 60061);

        public static string HideArticleSearchBlock => StringTable.Get($"", 60413);

        public static string HideOrderSearchBlock => StringTable.Get($"", 59174);

        public static string HideLogSearchBlock => StringTable.Get($"", 60908);

        public static string HideProductBlock => StringTable.Get($"", 58491);

        public static string HideCategoryBlock => StringTable.Get($"", 59051);

        public static string HideOrderBlock => StringTable.Get($"", 63694);

        /// <summary>
        /// When passed to string.Split, a CR LF pair yields an empty entry between its two
        /// characters, so "a\r\nb" splits into "a", "" and "b" unless empty entries are removed.
        /// </summary>
        public static char[] LineSeparators { get; } = new[] { '\r', '\n' };

        /// <summary>
        /// Unlike the properties above, constants are compiled into every referencing assembly, so
        /// changing these literals needs those callers rebuilt. They hold plain digit strings and
        /// are not passed through StringTable.Get.
        /// </summary>
        public const string SwedenMarket = "58202";

        public const string DenmarkMarket = "58220";

        public const string FinlandMarket = "61130";

        public const string NorwayMarket = "57562";

        public static string MarketCodesSeparator => ", ";

        /// <summary>
        /// Index-from-end reads the fifth and last Languages entry on every access.
        /// </summary>
        public static string InternationalEnglish => Languages[^1];

        /// <summary>
        /// Alias that returns the same string as ErrorArticleDoesNotExist.
        /// </summary>
        public static string NotFoundMarketplaceArticle => ErrorArticleDoesNotExist;

        public static string MessageSeparator => ": ";

        public static string AlreadyNotFoundText => " (already missing on CDON)";

        /// <summary>
        /// Used with CountSeparator, labeled counts join as "a: 1, b: 2": string.Format fills {0}
        /// with the label and {1} with the count.
        /// </summary>
        public static string CountLabelFormat => "{0}: {1}";

        public static string CountSeparator => ", ";

        /// <summary>
        /// A literal string, not a table lookup.
        /// </summary>
        public static string DefaultValueText => "MelveVo.Cdon.Main.Plugin.Default.Text";

        /// <summary>
        /// Being const, this is joined at compile time into AdminViewPath as
        /// "~/Plugins/Marketplace.Cdon/Areas/Admin/Views", and the two view paths below append a
        /// folder and file name to that.
        /// </summary>
        public const string PluginMvcPath = "~/Plugins/Marketplace.Cdon";

        public const string AdminViewPath = PluginMvcPath + "/Areas/Admin/Views";

        public static string AccountListView => AdminViewPath + "/CdonAccount/List.cshtml";

        public static string AccountView => AdminViewPath + "/CdonAccount/Edit.cshtml";

        /// <summary>
        /// Nested static classes expose the same admin view root as Areas.UiFolders.Admin, equal to
        /// AdminViewPath.
        /// </summary>
        public static class Areas
        {
            public static class UiFolders
            {
                public const string Admin = AdminViewPath;
            }
        }
    }
}
