// Stands in for the maker's package TELTATRO.Common (namespace TELTATRO.Common.Logging), which no registry serves.
namespace TELTATRO.Common.Logging;

/// <summary>
/// Receives the system log (what ran) and the error log (what failed) of the ETL host.
/// </summary>
public interface IErrorLogger
{
    void AddToSystemLog(string message, LogMetaData logMetaData);
    void AddToErrorLog(Exception exception, LogMetaData logMetaData);
    void AddToErrorLog(Exception exception, IDictionary<string, object> context, LogMetaData logMetaData);
    void AddToErrorLog(Exception exception, string message);
    void AddToErrorLog(string message, string resolution, Exception? exception, string tenantCode);
}

/// <summary>
/// The tenant, correlation ID and arguments a log entry is filed under.
/// </summary>
public class LogMetaData
{
    public static LogMetaData None => new(null, Guid.Empty, []);

    public string? TenantCode { get; }
    public Guid CorrelationID { get; }
    public string[] Args { get; }

    private LogMetaData(string? tenantCode, Guid correlationID, string[] args)
    {
        TenantCode = tenantCode;
        CorrelationID = correlationID;
        Args = args;
    }

    public static LogMetaData Create(string? tenantCode) => new(tenantCode, Guid.Empty, []);

    public static LogMetaData Create(string? tenantCode, Guid correlationID) => new(tenantCode, correlationID, []);

    public static LogMetaData Create(string? tenantCode, Guid correlationID, string[] args) => new(tenantCode, correlationID, args);

    public override string ToString() => $"tenant='{TenantCode}' correlationID={CorrelationID} args=[{string.Join(", ", Args)}]";
}
