// Stand-in for nopCommerce (not the real framework): the logger writing to the Log table.
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging;

public interface ILogger
{
    Task WarningAsync(string message, Exception exception = null);
    Task ErrorAsync(string message, Exception exception = null);
}

public class DefaultLogger(IRepository<Log> logRepository) : ILogger
{
    /// <summary>
    /// Only level, messages and time are stored; nopCommerce also records the IP address, customer
    /// and page URLs.
    /// </summary>
    private Task InsertLogAsync(LogLevel logLevel, string message, Exception exception) => logRepository.InsertAsync(new Log
    {
        LogLevel = logLevel,
        ShortMessage = message,
        FullMessage = exception?.ToString() ?? string.Empty,
        CreatedOnUtc = DateTime.UtcNow
    }, false);

    public Task WarningAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Warning, message, exception);

    public Task ErrorAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Error, message, exception);
}
