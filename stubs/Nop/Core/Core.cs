// Stand-in for nopCommerce (not the real framework): Nop.Core base types, paging, helpers and the store/work/web contexts.
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;

namespace Nop.Core;

public abstract class BaseEntity
{
    public int Id { get; set; }
}

public class NopException : Exception
{
    public NopException(string message) : base(message) { }
}

public static class MimeTypes
{
    public const string ApplicationPdf = "application/pdf";
}

public static class CommonHelper
{
    public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
    {
        if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
            return str;

        // When the postfix is longer than maxLength this stub keeps no characters and returns the
        // postfix alone, so ("abcdef", 2, "...") gives "...", which is longer than maxLength;
        // nopCommerce's range slice would throw there instead.
        var keep = string.IsNullOrEmpty(postfix) ? maxLength : Math.Max(0, maxLength - postfix.Length);
        return str[..keep] + (string.IsNullOrEmpty(postfix) ? string.Empty : postfix);
    }
}

public interface IPagedList<T> : IList<T>
{
    int TotalCount { get; }
    bool HasNextPage { get; }
}

public class PagedList<T> : List<T>, IPagedList<T>
{
    public PagedList(IEnumerable<T> pageItems, int pageIndex, int pageSize, int totalCount)
    {
        AddRange(pageItems);
        TotalCount = totalCount;
        HasNextPage = (pageIndex + 1L) * Math.Max(pageSize, 1) < totalCount;
    }

    public int TotalCount { get; }
    public bool HasNextPage { get; }
}

public interface IWebHelper
{
    string GetStoreLocation();
}

public interface IStoreContext
{
    Task<int> GetActiveStoreScopeConfigurationAsync();
}

public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
}

public class WebHelper(IHttpContextAccessor httpContextAccessor, IRepository<Store> storeRepository) : IWebHelper
{
    public string GetStoreLocation()
    {
        var request = httpContextAccessor.HttpContext?.Request;
        // Without an HTTP request this stub uses the Url of the lowest-id store, where nopCommerce
        // takes the Url of the current store from its store context.
        var location = request != null
            ? $"{request.Scheme}://{request.Host}{request.PathBase}"
            : storeRepository.Table.OrderBy(store => store.Id).Select(store => store.Url).FirstOrDefault() ?? string.Empty;

        return location.EndsWith('/') ? location : location + "/";
    }
}

public class StoreContext(IRepository<Store> storeRepository, IWorkContext workContext, IGenericAttributeService genericAttributeService) : IStoreContext
{
    public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

    public async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        if (await storeRepository.Table.CountAsync() < 2)
            return 0;

        var customer = await workContext.GetCurrentCustomerAsync();
        var storeId = customer == null ? 0 : await genericAttributeService.GetAttributeAsync<int>(customer, StoreScopeAttribute);
        return await storeRepository.Table.AnyAsync(store => store.Id == storeId) ? storeId : 0;
    }
}

// The host is single-admin: the current customer is the first customer (sign-in is not rebuilt).
public class WorkContext(IRepository<Customer> customerRepository) : IWorkContext
{
    public async Task<Customer> GetCurrentCustomerAsync()
    {
        return await customerRepository.Table.OrderBy(customer => customer.Id).FirstOrDefaultAsync();
    }
}
