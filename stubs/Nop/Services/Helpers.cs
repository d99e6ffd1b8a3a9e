// Stand-in for nopCommerce (not the real framework): date/time conversion for a single, configured time zone.
using Microsoft.Extensions.Configuration;

namespace Nop.Services.Helpers;

public interface IDateTimeHelper
{
    Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
    Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
}

/// <summary>Every user shares one time zone: configuration "Nop:TimeZoneId" if set, else the machine's local zone.</summary>
public class DateTimeHelper(IConfiguration configuration) : IDateTimeHelper
{
    public TimeZoneInfo DefaultStoreTimeZone { get; } = string.IsNullOrEmpty(configuration?["Nop:TimeZoneId"])
        ? TimeZoneInfo.Local
        : TimeZoneInfo.FindSystemTimeZoneById(configuration["Nop:TimeZoneId"]);

    public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(DefaultStoreTimeZone);

    public async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
    {
        dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
        if (sourceDateTimeKind == DateTimeKind.Local && TimeZoneInfo.Local.IsInvalidTime(dt))
            return dt;

        return TimeZoneInfo.ConvertTime(dt, await GetCurrentTimeZoneAsync());
    }

    public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone)
    {
        if (dt.Kind == DateTimeKind.Utc)
            return dt;

        dt = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
        return sourceTimeZone.IsInvalidTime(dt) ? dt : TimeZoneInfo.ConvertTimeToUtc(dt, sourceTimeZone);
    }
}
