/*
 * Keeps named values per store, with typed get, set, existence check and delete, plus separate
 * calls that read, save and delete a store's login token.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Key-value persistence service (<see cref="FicState"/>) plus the typed
/// <see cref="FicToken"/> helpers.
/// </summary>
public interface IFicStateService
{
    /// <summary>
    /// When the caller passes no defaultValue, it is default(T).
    /// </summary>
    Task<T> GetValueAsync<T>(string name, int storeId, T defaultValue = default);
    Task<bool> ExistsAsync(string name, int storeId);
    Task SetValueAsync<T>(string name, T value, int storeId);
    Task DeleteValueAsync(string name, int storeId);

    Task<FicToken> GetTokenAsync(int storeId);
    /// <summary>
    /// The access-token expiry is nullable.
    /// </summary>
    Task SaveTokenAsync(int storeId, string accessToken, string refreshToken, DateTime? accessTokenExpiresOnUtc);
    Task DeleteTokenAsync(int storeId);
}
