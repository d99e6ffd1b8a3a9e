// Stand-in for nopCommerce (not the real framework): the system log row.
namespace Nop.Core.Domain.Logging;

public enum LogLevel
{
    Warning = 30,
    Error = 40
}

public class Log : BaseEntity
{
    public string ShortMessage { get; set; }
    public string FullMessage { get; set; }
    public int LogLevelId { get; set; }

    public LogLevel LogLevel
    {
        get => (LogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }

    public DateTime CreatedOnUtc { get; set; }
}
