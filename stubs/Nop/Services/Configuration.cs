// Stand-in for nopCommerce's setting service (nopCommerce is not available here).
using System.ComponentModel;
using System.Reflection;
using Newtonsoft.Json;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

public interface ISettingService
{
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
    Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
    Task DeleteSettingAsync<T>() where T : ISettings, new();
    Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
    Task SetSettingAsync<T>(string key, T value, int storeId = 0);
}

/// <summary>Keeps each settings property as a "TypeName.Property" row; values are invariant strings (JSON for types without a converter).</summary>
public class SettingService(IRepository<Setting> settingRepository) : ISettingService
{
    protected static IEnumerable<PropertyInfo> GetProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite);

    protected static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}";

    protected static string ToText(object value, Type type)
    {
        if (value == null)
            return null;

        // nopCommerce has no JSON fallback, and when loading it skips properties whose converter
        // cannot read a string; this stub writes and reads such values as JSON.
        var converter = TypeDescriptor.GetConverter(type);
        return converter.CanConvertFrom(typeof(string)) ? converter.ConvertToInvariantString(value) : JsonConvert.SerializeObject(value);
    }

    protected static object FromText(string text, Type type)
    {
        var converter = TypeDescriptor.GetConverter(type);
        return converter.CanConvertFrom(typeof(string)) ? converter.ConvertFromInvariantString(text) : JsonConvert.DeserializeObject(text, type);
    }

    protected virtual async Task<Setting> GetSettingAsync(string key, int storeId, bool loadSharedValueIfNotFound)
    {
        key = key.Trim().ToLowerInvariant();
        var settings = await settingRepository.Table
            .Where(s => s.Name.ToLower() == key && (s.StoreId == storeId || (loadSharedValueIfNotFound && s.StoreId == 0)))
            .ToListAsync();
        return settings.OrderByDescending(s => s.StoreId).FirstOrDefault();
    }

    public virtual async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        var settings = (ISettings)Activator.CreateInstance(type);
        var prefix = (type.Name + ".").ToLowerInvariant();
        var rows = (await settingRepository.Table.Where(s => s.Name.ToLower().StartsWith(prefix) && (s.StoreId == storeId || s.StoreId == 0)).ToListAsync())
            .OrderBy(s => s.StoreId)
            .GroupBy(s => s.Name.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.Last().Value);

        foreach (var property in GetProperties(type))
        {
            if (!rows.TryGetValue(GetKey(type, property.Name).ToLowerInvariant(), out var text) || text == null)
                continue;

            property.SetValue(settings, FromText(text, property.PropertyType));
        }

        return settings;
    }

    public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
        (T)await LoadSettingAsync(typeof(T), storeId);

    public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in GetProperties(typeof(T)))
            await SetSettingAsync(GetKey(typeof(T), property.Name), ToText(property.GetValue(settings), property.PropertyType), storeId);
    }

    public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var prefix = (typeof(T).Name + ".").ToLowerInvariant();
        // nopCommerce deletes only the rows named after T's properties; this stub deletes every
        // row whose name starts with the type-name prefix.
        await settingRepository.DeleteAsync(s => s.Name.ToLower().StartsWith(prefix));
    }

    public virtual async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        var setting = await GetSettingAsync(key, storeId, loadSharedValueIfNotFound);
        return setting?.Value == null ? defaultValue : (T)FromText(setting.Value, typeof(T));
    }

    public virtual async Task SetSettingAsync<T>(string key, T value, int storeId = 0)
    {
        var text = value is string s ? s : ToText(value, typeof(T));
        var setting = await GetSettingAsync(key, storeId, false);
        // nopCommerce lower-cases the key it stores and clears its settings cache; this stub keeps
        // the case of the trimmed key and has no cache.
        if (setting == null)
            await settingRepository.InsertAsync(new Setting { Name = key.Trim(), Value = text, StoreId = storeId });
        else
        {
            setting.Value = text;
            await settingRepository.UpdateAsync(setting);
        }
    }
}
