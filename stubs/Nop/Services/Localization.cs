// Stand-in for nopCommerce's localization services (nopCommerce is not available here).
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Stores;

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }

    public class LanguageService(IRepository<Language> languageRepository, IStoreMappingService storeMappingService) : ILanguageService
    {
        /// <summary>Languages by display order; published only unless showHidden; limited to the store when storeId > 0.</summary>
        public virtual async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
        {
            var languages = languageRepository.Table.Where(language => showHidden || language.Published)
                .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id).ToList();

            if (storeId <= 0)
                return languages;

            var result = new List<Language>();
            foreach (var language in languages)
                if (await storeMappingService.AuthorizeAsync(language, storeId))
                    result.Add(language);

            return result;
        }
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);

        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);

        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;

        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true) where TEntity : BaseEntity;
    }

    /// <summary>Locale resources of the first published language (the stand-in has no per-user language).</summary>
    public class LocalizationService(IRepository<LocaleStringResource> resourceRepository,
        IRepository<LocalizedProperty> localizedPropertyRepository,
        ILanguageService languageService) : ILocalizationService
    {
        /// <summary>
        /// This cache belongs to the instance, and only its own add and delete calls clear it;
        /// nopCommerce keeps locale resources in a shared cache that any change clears.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, string>> _resources = new();

        protected virtual async Task<int> GetWorkingLanguageIdAsync() =>
            (await languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;

        protected virtual async Task<string> FindResourceAsync(string resourceKey, int? languageId)
        {
            var id = languageId ?? await GetWorkingLanguageIdAsync();
            if (!_resources.TryGetValue(id, out var resources))
                _resources[id] = resources = resourceRepository.Table.Where(resource => resource.LanguageId == id).ToList()
                    .GroupBy(resource => resource.ResourceName, StringComparer.InvariantCultureIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First().ResourceValue, StringComparer.InvariantCultureIgnoreCase);

            return resources.GetValueOrDefault(resourceKey?.Trim() ?? string.Empty);
        }

        /// <summary>The resource's value; the key itself when there is none.</summary>
        public virtual async Task<string> GetResourceAsync(string resourceKey) =>
            await FindResourceAsync(resourceKey, null) ?? resourceKey;

        /// <summary>Adds or updates the resources for the language, or for every language when none is given.</summary>
        public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            // When no language is stored at all, DefaultIfEmpty(0) makes the stub write the
            // resources under language 0; nopCommerce writes only for languages that exist.
            var languageIds = languageId.HasValue ? [languageId.Value]
                : (await languageService.GetAllLanguagesAsync(true)).Select(language => language.Id).DefaultIfEmpty(0).ToList();

            foreach (var id in languageIds)
            {
                var existing = resourceRepository.Table.Where(resource => resource.LanguageId == id).ToList()
                    .GroupBy(resource => resource.ResourceName, StringComparer.InvariantCultureIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

                foreach (var (name, value) in resources)
                {
                    if (existing.TryGetValue(name, out var resource))
                    {
                        resource.ResourceValue = value;
                        await resourceRepository.UpdateAsync(resource);
                    }
                    else
                        await resourceRepository.InsertAsync(existing[name] = new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                }
            }

            _resources.Clear();
        }

        /// <summary>Deletes the resources whose name starts with the prefix.</summary>
        public virtual async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.ToLowerInvariant();
            var resources = resourceRepository.Table
                .Where(resource => (!languageId.HasValue || resource.LanguageId == languageId) && resource.ResourceName.ToLower().StartsWith(prefix))
                .ToList();

            foreach (var resource in resources)
                await resourceRepository.DeleteAsync(resource);

            _resources.Clear();
        }

        /// <summary>The resource "Enums.{enum type}.{value}", else the value's name split into words.</summary>
        public virtual async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct =>
            await FindResourceAsync($"Enums.{typeof(TEnum)}.{enumValue}", languageId)
            ?? Regex.Replace(enumValue.ToString() ?? string.Empty, "(?<=[a-z0-9])(?=[A-Z])", " ");

        /// <summary>The entity property's localized value for the language, else (when asked) the property itself.</summary>
        public virtual async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true) where TEntity : BaseEntity
        {
            var key = ((keySelector.Body as MemberExpression)?.Member as PropertyInfo)?.Name
                ?? throw new ArgumentException("The selector must name a property", nameof(keySelector));
            var id = languageId ?? await GetWorkingLanguageIdAsync();
            var group = typeof(TEntity).Name;

            var value = localizedPropertyRepository.Table
                .Where(property => property.EntityId == entity.Id && property.LanguageId == id && property.LocaleKeyGroup == group && property.LocaleKey == key)
                .Select(property => property.LocaleValue).FirstOrDefault();

            if (!string.IsNullOrEmpty(value))
                return (TPropType)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(TPropType)) ?? typeof(TPropType));

            return returnDefaultValue ? keySelector.Compile()(entity) : default;
        }
    }
}
