using MelveVo.Plugin.Misc.FattureInCloud.Api;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Represents the plugin service implementation
/// </summary>
public partial class FattureInCloudService : IFattureInCloudService
{
    #region Methods

    /// <summary>
    /// Get data from server or cache
    /// </summary>
    /// <typeparam name="T">Record type</typeparam>
    /// <param name="settings">FIC settings</param>
    /// <param name="storeId">Current store identifier</param>
    /// <param name="cacheKey">Cache key</param>
    /// <param name="keyParameters">Cache key parameters</param>
    /// <param name="request">API request</param>
    /// <returns>Task with record of the data and an error message</returns>
    private async Task<(T Response, string Error)> GetDataAsync<T>(FattureInCloudSettings settings, int storeId, CacheKey cacheKey, object[] keyParameters,
        Func<FicConnection, Task<FicResponse<FicDataResponse<T>>>> request) where T : class
    {
        //ensure connected
        if (!await IsConnectedAsync(settings, storeId))
            return (Response: default, Error: null);

        //try to get data from the cache
        var preparedKey = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, keyParameters);
        preparedKey.CacheTime = 60;
        var data = await _staticCacheManager.GetAsync<T>(preparedKey, default);
        if (data is not null)
            return (Response: data, Error: null);

        //get connection
        var connection = await GetConnectionAsync(settings, storeId);

        //send a new request
        var response = await request(connection);
        if (!response.IsSuccess || response.Data?.Data is null)
            return (Response: default, Error: response.Error ?? $"{response.StatusCode} {response.StatusCode.ToString()}");

        await _staticCacheManager.SetAsync(preparedKey, response.Data.Data);

        return (response.Data.Data, null);
    }

    #endregion
}
