// Stand-in for nopCommerce (not the real framework): the setting service over the Setting table.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

public static class NopSettingsDefaults
{
    public const string SettingsPrefix = "Nop.configuration.setting.";

    public static CacheKey SettingsAllAsDictionaryCacheKey => new(SettingsPrefix + "all.dictionary", SettingsPrefix);
}

public interface ISettingService
{
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
    Task SaveSettingAsync<T>(T settings) where T : ISettings, new();
    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
    Task DeleteSettingAsync<T>() where T : ISettings, new();
    Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
    Task<IList<Setting>> GetAllSettingsAsync();
    Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);
    Task DeleteSettingsAsync(IList<Setting> settings);
    Task ClearCacheAsync();
}

/// <summary>
/// Settings are rows "{class}.{property}" (lower case) per store; store 0 holds the shared values.
/// Values are read from the database every time; ClearCacheAsync drops whatever is cached under the settings prefix.
/// </summary>
public class SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager) : ISettingService
{
    private static string GetKey<T>(string propertyName) => $"{typeof(T).Name}.{propertyName}".Trim().ToLowerInvariant();

    private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
    {
        var body = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;
        if (body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' does not refer to a property.", nameof(keySelector));

        return GetKey<T>(property.Name);
    }

    private static IEnumerable<PropertyInfo> SettingProperties<T>() => typeof(T)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0);

    /// <summary>Text form of a setting value: invariant culture, round-trip dates, enum names (or numbers), comma-joined string lists.</summary>
    internal static string ToSettingValue(object value)
    {
        return value switch
        {
            null => string.Empty,
            DateTime dateTime => dateTime.ToString("o", CultureInfo.InvariantCulture),
            Enum member => member.ToString(),
            IEnumerable<string> list => string.Join(",", list),
            _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value) ?? string.Empty
        };
    }

    internal static bool TryFromSettingValue(string text, Type type, out object value)
    {
        value = null;
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying != null && string.IsNullOrEmpty(text))
            return true;

        var target = underlying ?? type;
        if (target == typeof(string))
            value = text;
        else if (target == typeof(DateTime))
            value = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        else if (target == typeof(List<string>))
            value = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        else
        {
            var converter = TypeDescriptor.GetConverter(target);
            if (!converter.CanConvertFrom(typeof(string)))
                return false;

            value = converter.ConvertFromInvariantString(text);
        }

        return true;
    }

    private async Task SetSettingAsync(string key, object value, int storeId, bool clearCache)
    {
        var text = ToSettingValue(value);
        var setting = await settingRepository.Table.FirstOrDefaultAsync(row => row.Name == key && row.StoreId == storeId);
        if (setting == null)
            await settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId }, false);
        else if (setting.Value != text)
        {
            setting.Value = text;
            await settingRepository.UpdateAsync(setting, false);
        }

        if (clearCache)
            await ClearCacheAsync();
    }

    public async Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        if (string.IsNullOrEmpty(key))
            return null;

        key = key.Trim().ToLowerInvariant();
        var settings = await settingRepository.Table
            .Where(row => row.Name == key && (row.StoreId == storeId || (loadSharedValueIfNotFound && row.StoreId == 0)))
            .ToListAsync();

        return settings.FirstOrDefault(row => row.StoreId == storeId) ?? settings.FirstOrDefault();
    }

    public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        var settings = new T();
        foreach (var property in SettingProperties<T>())
        {
            var setting = await GetSettingAsync(GetKey<T>(property.Name), storeId, true);
            if (setting?.Value != null && TryFromSettingValue(setting.Value, property.PropertyType, out var value))
                property.SetValue(settings, value);
        }

        return settings;
    }

    /// <summary>
    /// Every property is saved under store 0. nopCommerce's SaveSettingAsync&lt;T&gt; also takes a
    /// store id argument for the store to save under.
    /// </summary>
    public async Task SaveSettingAsync<T>(T settings) where T : ISettings, new()
    {
        foreach (var property in SettingProperties<T>())
            await SetSettingAsync(GetKey<T>(property.Name), property.GetValue(settings), 0, false);

        await ClearCacheAsync();
    }

    public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        await SetSettingAsync(GetKey(keySelector), keySelector.Compile()(settings), storeId, clearCache);
    }

    public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
        else
            await DeleteSettingAsync(settings, keySelector, storeId);
    }

    public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0) where T : ISettings, new()
    {
        return await GetSettingAsync(GetKey(keySelector), storeId) != null;
    }

    public async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var keys = SettingProperties<T>().Select(property => GetKey<T>(property.Name)).ToList();
        await settingRepository.DeleteAsync(row => keys.Contains(row.Name));
        await ClearCacheAsync();
    }

    public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0) where T : ISettings, new()
    {
        var key = GetKey(keySelector);
        await settingRepository.DeleteAsync(row => row.Name == key && row.StoreId == storeId);
        await ClearCacheAsync();
    }

    public async Task<IList<Setting>> GetAllSettingsAsync()
    {
        return await settingRepository.Table.OrderBy(row => row.Name).ThenBy(row => row.StoreId).ToListAsync();
    }

    public async Task DeleteSettingsAsync(IList<Setting> settings)
    {
        foreach (var setting in settings)
            await settingRepository.DeleteAsync(setting, false);

        await ClearCacheAsync();
    }

    public Task ClearCacheAsync() => staticCacheManager.RemoveByPrefixAsync(NopSettingsDefaults.SettingsPrefix);
}
