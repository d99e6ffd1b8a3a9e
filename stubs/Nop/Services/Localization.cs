// Stand-in for nopCommerce (not the real framework): languages, locale string resources and localized entity values.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

public interface ILanguageService
{
    Task<IList<Language>> GetAllLanguagesAsync(int storeId = 0);
    Task<Language> GetLanguageByIdAsync(int languageId);
}

public interface ILocalizationService
{
    Task<string> GetResourceAsync(string resourceKey);
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;
    Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null) where TEntity : BaseEntity;
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
    Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
}

public interface ILocalizedEntityService
{
    Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId)
        where T : BaseEntity;
}

// Stores are not mapped to languages in the stand-in: every language belongs to every store.
public class LanguageService(IRepository<Language> languageRepository) : ILanguageService
{
    public async Task<IList<Language>> GetAllLanguagesAsync(int storeId = 0)
    {
        // Unpublished languages are returned too, while nopCommerce leaves them out unless hidden
        // ones are asked for.
        return await languageRepository.Table.OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id).ToListAsync();
    }

    public Task<Language> GetLanguageByIdAsync(int languageId) => languageRepository.GetByIdAsync(languageId);
}

/// <summary>The current language is the first published one (the host has no per-user language).</summary>
public class LocalizationService(IRepository<Language> languageRepository, IRepository<LocaleStringResource> resourceRepository,
    IRepository<LocalizedProperty> localizedPropertyRepository) : ILocalizationService
{
    private async Task<int> CurrentLanguageIdAsync()
    {
        var language = await languageRepository.Table
            .OrderByDescending(language => language.Published).ThenBy(language => language.DisplayOrder).ThenBy(language => language.Id)
            .FirstOrDefaultAsync();
        return language?.Id ?? 0;
    }

    private async Task<string> FindResourceAsync(string resourceKey)
    {
        if (string.IsNullOrEmpty(resourceKey))
            return null;

        var languageId = await CurrentLanguageIdAsync();
        var name = resourceKey.Trim().ToLowerInvariant();
        var resource = await resourceRepository.Table
            .FirstOrDefaultAsync(row => row.LanguageId == languageId && row.ResourceName.ToLower() == name);
        return resource?.ResourceValue;
    }

    public async Task<string> GetResourceAsync(string resourceKey)
    {
        // A missing key comes back as the key itself with nothing logged, where nopCommerce also
        // writes a warning. A stored empty value comes back empty here, while nopCommerce treats
        // it as missing.
        return await FindResourceAsync(resourceKey) ?? resourceKey ?? string.Empty;
    }

    public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("An enumeration type is required.", nameof(enumValue));

        var localized = await FindResourceAsync($"Enums.{typeof(TEnum).FullName}.{enumValue}");
        // The fallback keeps runs of capitals together, so HTTPRequest gives "HTTP Request", while
        // nopCommerce puts a space before every capital letter.
        return string.IsNullOrEmpty(localized)
            ? Regex.Replace(enumValue.ToString(), "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ")
            : localized;
    }

    public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null) where TEntity : BaseEntity
    {
        ArgumentNullException.ThrowIfNull(entity);

        var body = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;
        if (body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' does not refer to a property.", nameof(keySelector));

        // Nothing checks that two languages are published; nopCommerce by default returns the
        // property's own value at once when only one is.
        var language = languageId ?? await CurrentLanguageIdAsync();
        var group = entity.GetType().Name;
        var key = property.Name;
        var localized = await localizedPropertyRepository.Table.FirstOrDefaultAsync(row =>
            row.EntityId == entity.Id && row.LanguageId == language && row.LocaleKeyGroup == group && row.LocaleKey == key);

        if (!string.IsNullOrEmpty(localized?.LocaleValue))
        {
            var converter = TypeDescriptor.GetConverter(typeof(TPropType));
            if (converter.CanConvertFrom(typeof(string)))
                return (TPropType)converter.ConvertFromInvariantString(localized.LocaleValue);
        }

        return keySelector.Compile()(entity);
    }

    public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        var languageIds = languageId.HasValue
            ? [languageId.Value]
            : await languageRepository.Table.Select(language => language.Id).ToListAsync();

        foreach (var language in languageIds)
        {
            var existing = (await resourceRepository.Table.Where(row => row.LanguageId == language).ToListAsync())
                .GroupBy(row => row.ResourceName.ToLowerInvariant())
                .ToDictionary(rows => rows.Key, rows => rows.First());

            foreach (var (name, value) in resources)
            {
                if (existing.TryGetValue(name.ToLowerInvariant(), out var resource))
                {
                    resource.ResourceValue = value;
                    await resourceRepository.UpdateAsync(resource, false);
                }
                else
                {
                    resource = new LocaleStringResource { LanguageId = language, ResourceName = name, ResourceValue = value };
                    await resourceRepository.InsertAsync(resource, false);
                    existing[name.ToLowerInvariant()] = resource;
                }
            }
        }
    }

    public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
    {
        var prefix = (resourceNamePrefix ?? string.Empty).ToLowerInvariant();
        await resourceRepository.DeleteAsync(row =>
            row.ResourceName.ToLower().StartsWith(prefix) && (!languageId.HasValue || row.LanguageId == languageId.Value));
    }
}

public class LocalizedEntityService(IRepository<LocalizedProperty> localizedPropertyRepository) : ILocalizedEntityService
{
    public async Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId)
        where T : BaseEntity
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' does not refer to a property.", nameof(keySelector));

        var group = entity.GetType().Name;
        var key = property.Name;
        var localized = await localizedPropertyRepository.Table.FirstOrDefaultAsync(row =>
            row.EntityId == entity.Id && row.LanguageId == languageId && row.LocaleKeyGroup == group && row.LocaleKey == key);

        // Only a null or empty value deletes the row, so a value of spaces is stored; nopCommerce
        // treats whitespace-only values as empty too.
        if (string.IsNullOrEmpty(localeValue))
        {
            if (localized != null)
                await localizedPropertyRepository.DeleteAsync(localized, false);
        }
        else if (localized == null)
        {
            await localizedPropertyRepository.InsertAsync(new LocalizedProperty
            {
                EntityId = entity.Id,
                LanguageId = languageId,
                LocaleKeyGroup = group,
                LocaleKey = key,
                LocaleValue = localeValue
            }, false);
        }
        else if (localized.LocaleValue != localeValue)
        {
            localized.LocaleValue = localeValue;
            await localizedPropertyRepository.UpdateAsync(localized, false);
        }
    }
}
