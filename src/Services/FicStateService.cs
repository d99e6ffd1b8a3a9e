/*
 * Keeps named text values per store in a FicState repository and converts them to and from typed
 * values with the invariant-culture TypeDescriptor converter. Reads go through
 * GetOrCopyRecordAsync, which returns the stored record or, when none exists, copies the setting
 * with the legacy prefix into a new record. Writes go through SaveTextAsync, which inserts a
 * record or updates it only when the text changes. Deletion stores null rather than removing the
 * row. The token methods combine three such values, preferring the store's own values and falling
 * back to store 0.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    public class FicStateService : IFicStateService
    {
        #region Fields
        #region Private

        /// <summary>
        /// The three value names that make up a token; GetTokenAsync loads them in one query and
        /// DeleteTokenAsync clears each of them.
        /// </summary>
        private static readonly string[] _tokenValueNames = new[]
        {
            nameof(FicToken.AccessToken),
            nameof(FicToken.RefreshToken),
            nameof(FicToken.AccessTokenExpiresOnUtc)
        };

        private readonly IRepository<FicState> _stateRepository;
        private readonly ISettingService _settingService;

        #endregion
        #endregion
        #region  Ctor

        public FicStateService(
            IRepository<FicState> stateRepository,
            ISettingService settingService)
        {
            _stateRepository = stateRepository;
            _settingService = settingService;
        }

        #endregion
        #region Protected

        protected static void ValidateName(string name)
        {
            // Whitespace-only names also raise ArgumentNullException, not ArgumentException.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            if (name.Length > FattureInCloudDefaults.StateNameLength)
                throw new ArgumentException($"State name is longer than {FattureInCloudDefaults.StateNameLength} characters.", nameof(name));
        }

        protected static T ConvertValue<T>(string value, T defaultValue)
        {
            // A null value, meaning missing or deleted, yields the default, and so does text that
            // the converter of T rejects, instead of throwing.
            if (value == null)
                return defaultValue;

            var converter = TypeDescriptor.GetConverter(typeof(T));
            if (!converter.CanConvertFrom(typeof(string)) || !converter.IsValid(value))
                return defaultValue;

            return (T)converter.ConvertFromInvariantString(value);
        }

        protected virtual Task<FicState> GetRecordAsync(string name, int storeId)
        {
            return _stateRepository.Table.FirstOrDefaultAsync(@record => @record.Name == name && @record.StoreId == storeId);
        }

        protected virtual async Task<string> GetLegacyValueAsync(string name, int storeId)
        {
            var setting = await _settingService.GetSettingAsync(FattureInCloudDefaults.LegacySettingPrefix + name, storeId, false);
            // Null means there is no legacy setting; a legacy setting whose value is null becomes
            // an empty string so it still counts as present.
            return setting != null ? setting.Value ?? string.Empty : null;
        }

        protected virtual async Task<FicState> InsertOrGetAsync(string name, int storeId, string value)
        {
            var @record = new FicState
            {
                StoreId = storeId,
                Name = name,
                Value = value,
                UpdatedOnUtc = System.DateTime.UtcNow
            };

            // Insertion can fail when a concurrent call has already created the same name and
            // store; the catch re-reads and returns that record, rethrowing only if none exists.
            try
            {
                await _stateRepository.InsertAsync(@record, false);
                return @record;
            }
            catch
            {
                // Another thread inserted the same record in the meantime
                var existing = await GetRecordAsync(name, storeId);
                if (existing == null)
                    throw;

                return existing;
            }
        }

        protected virtual async Task<FicState> GetOrCopyRecordAsync(string name, int storeId)
        {
            var @record = await GetRecordAsync(name, storeId);
            // A record is returned even when its Value is null, so a deleted value is not copied
            // again from the legacy setting.
            if (@record != null)
                return @record;

            var legacyValue = await GetLegacyValueAsync(name, storeId);
            if (legacyValue == null)
                return null;

            return await InsertOrGetAsync(name, storeId, legacyValue);
        }

        protected virtual async Task SaveTextAsync(string name, string value, int storeId)
        {
            ValidateName(name);

            var @record = await GetRecordAsync(name, storeId);
            if (@record == null)
            {
                // Deleting a name that has neither a record nor a legacy setting writes nothing;
                // if a legacy setting exists, a record holding null is inserted so the legacy
                // value stays hidden.
                if (value == null && await GetLegacyValueAsync(name, storeId) == null)
                    return;

                @record = await InsertOrGetAsync(name, storeId, value);
            }

            // After a fresh insert the values already match, so the update runs only for an
            // existing record whose text differs.
            if (string.Equals(@record.Value, value, System.StringComparison.Ordinal))
                return;

            @record.Value = value;
            @record.UpdatedOnUtc = System.DateTime.UtcNow;
            await _stateRepository.UpdateAsync(@record, false);
        }

        #endregion
        #region Public

        public virtual async Task<T> GetValueAsync<T>(string name, int storeId, T defaultValue = default)
        {
            ValidateName(name);

            var @record = await GetOrCopyRecordAsync(name, storeId);
            return ConvertValue(@record?.Value, defaultValue);
        }

        public virtual async Task<bool> ExistsAsync(string name, int storeId)
        {
            ValidateName(name);

            var @record = await GetOrCopyRecordAsync(name, storeId);
            return @record?.Value != null;
        }

        public virtual async Task SetValueAsync<T>(string name, T value, int storeId)
        {
            // A null value is stored as an empty string, not deleted, so ExistsAsync stays true;
            // only DeleteValueAsync writes null.
            var text = value != null
                ? TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value) ?? string.Empty
                : string.Empty;

            await SaveTextAsync(name, text, storeId);
        }

        public virtual async Task DeleteValueAsync(string name, int storeId)
        {
            await SaveTextAsync(name, null, storeId);
        }

        public virtual async Task<FicToken> GetTokenAsync(int storeId)
        {
            // new int[1] holds a single 0, so a zero or negative storeId reads only the store 0
            // values.
            var storeIds = storeId > 0 ? new[] { storeId, 0 } : new int[1];

            var records = await _stateRepository.Table
                .Where(@record => storeIds.Contains(@record.StoreId) && _tokenValueNames.Contains(@record.Name))
                .ToListAsync();

            // Looks in the preloaded records first and only then queries, which may also copy a
            // legacy setting into a new record.
            async Task<string> getValue(string name, int id)
            {
                var @record = records.FirstOrDefault(@record => @record.StoreId == id && @record.Name == name) ??
                    await GetOrCopyRecordAsync(name, id);
                return @record?.Value;
            }

            // The store's own values are used only when its AccessToken is not null; for example,
            // storeId 3 with no such record, or a deleted one, reads all three values from store
            // 0, while an empty string still counts as the store's own.
            var effectiveStoreId = storeId > 0 && await getValue(nameof(FicToken.AccessToken), storeId) != null ?
                storeId : 0;

            return new FicToken
            {
                StoreId = effectiveStoreId,
                AccessToken = await getValue(nameof(FicToken.AccessToken), effectiveStoreId),
                RefreshToken = await getValue(nameof(FicToken.RefreshToken), effectiveStoreId),
                AccessTokenExpiresOnUtc = ConvertValue<System.DateTime?>(await getValue(nameof(FicToken.AccessTokenExpiresOnUtc), effectiveStoreId), null)
            };
        }

        public virtual async Task SaveTokenAsync(int storeId, string accessToken, string refreshToken, System.DateTime? accessTokenExpiresOnUtc)
        {
            // Null tokens and a null expiry are all saved as empty strings at this store, which
            // keeps GetTokenAsync from falling back to store 0.
            await SetValueAsync(nameof(FicToken.AccessToken), accessToken ?? string.Empty, storeId);
            await SetValueAsync(nameof(FicToken.RefreshToken), refreshToken ?? string.Empty, storeId);
            await SetValueAsync(nameof(FicToken.AccessTokenExpiresOnUtc), accessTokenExpiresOnUtc, storeId);
        }

        public virtual async Task DeleteTokenAsync(int storeId)
        {
            // Only the given store's values are cleared, so a later GetTokenAsync for that store
            // falls back to store 0.
            foreach (var valueName in _tokenValueNames)
                await DeleteValueAsync(valueName, storeId);
        }

        #endregion
    }
}
