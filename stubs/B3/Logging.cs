// Stand-in for the maker's B3.Common.Logging library (not served by any registry here).
using Microsoft.Extensions.Logging;

namespace B3.Common.Logging;

public interface IEventLogger
{
    void AddToErrorLog(Exception exception, LogMetaData metaData);

    void AddToSystemLog(string message, LogMetaData metaData);
}

public class LogMetaData
{
    public static LogMetaData None => new();

    public string? TenantCode { get; set; }
}

/// <summary>
/// Writes the entries out through the host's logging.
/// </summary>
public class EventLogger(ILogger<EventLogger> logger) : IEventLogger
{
    public void AddToErrorLog(Exception exception, LogMetaData metaData) =>
        logger.LogError(exception, "[{TenantCode}] {Message}", metaData.TenantCode, exception.Message);

    public void AddToSystemLog(string message, LogMetaData metaData) =>
        logger.LogInformation("[{TenantCode}] {Message}", metaData.TenantCode, message);
}
