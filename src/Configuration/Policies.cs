/*
 * Polly retry policies that handle every exception type, rebuilt on each property read. Their
 * retry callbacks read helpers from the Polly Context given at execution. "Logger" may be an
 * ILogger, an IErrorLogger or both; it is used through as-casts, so a missing or other-typed entry
 * is skipped. After the last retry fails, the exception propagates to the caller.
 */
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace TELTATRO.ETL.Core.Configuration;

public static class Policies
{
    /// <summary>
    /// Static and settable, so a change affects every policy built after it, process-wide.
    /// </summary>
    public static int NumberOfRetries { get; set; } = 3;
    public static int NumberOfRetriesLong { get; set; } = 4;
    
    /// <summary>
    /// Polly numbers retry attempts from 1, so with four retries the waits are (1+2)^2 through
    /// (4+2)^2: 9, 16, 25 and 36 seconds.
    /// </summary>
    public static RetryPolicy RetryPolicyRunningJob
    {
        get
        {
            return Policy
                .Handle<Exception>()
                .WaitAndRetry(
                NumberOfRetriesLong,
                i => TimeSpan.FromSeconds(Math.Pow(i + 2, 2)),
                    (ex, timeSpan, retryCount, context) =>
                    {
                        // Missing keys leave null, and Convert.ToString turns a null object into
                        // an empty string, so the message still formats.
                        context.TryGetValue("API", out var api);
                        context.TryGetValue("TenantCode", out var tenantCode);
                        context.TryGetValue("Logger", out var errorHandler);
                        context.TryGetValue("CorrelationID", out var correlationIDString);

                        // Writes the current attempt back into the shared context so the caller
                        // can see how many retries happened.
                        context["retryCount"] = retryCount;

                        var apiString = Convert.ToString(api);
                        var tenantCodeString = Convert.ToString(tenantCode);
                        var errorLogger = errorHandler as IErrorLogger;

                        // A missing or unparsable value leaves the default Guid in correlationID.
                        Guid.TryParse(Convert.ToString(correlationIDString), out Guid correlationID);

                        var retryLogMessage =
                            $"Failed to send/receive data, retry #{retryCount}. Tenant:{tenantCodeString}, API:{apiString}, CorrelationID:{correlationID} -- {ex.Message}";

                        (errorHandler as ILogger)?.LogWarning(retryLogMessage);

                        var logMetadataArgs = new[]
                        {
                            nameof(RetryPolicyRunningJob),
                            ex.GetType().FullName
                        };

                        // Exceptions whose message has this deadlock text are logged as a friendly
                        // "No action required" entry. Every other exception is logged as is.
                        if (ex.Message.Contains("was deadlocked on lock resources"))
                        {
                            errorLogger?.AddToErrorLog(new SimpleFriendlyException(retryLogMessage,
                                "No action required"), context, LogMetaData.Create(tenantCodeString, correlationID, logMetadataArgs));
                        }
                        else
                        {
                            errorLogger?.AddToErrorLog(ex, context, LogMetaData.Create(tenantCodeString, correlationID, logMetadataArgs));
                        }
                    });
        }
    }

    /// <summary>
    /// Three retries by default with waits of 9, 16 and 25 seconds.
    /// </summary>
    public static RetryPolicy RetryPolicyValidatingETLConfiguration
    {
        get
        {
            return Policy
                .Handle<Exception>()
                .WaitAndRetry(
                    NumberOfRetries,
                    i => TimeSpan.FromSeconds(Math.Pow(i + 2, 2)),
                    (ex, timeSpan, retryCount, context) =>
                    {
                        // Indexer plus hard cast: the context must hold "Logger" as an ILogger, or
                        // this callback itself throws during a retry.
                        var logger = (ILogger)context["Logger"];
                        var retryLogMessage =
                            $"Failed to validate ETL Configuration, retry #{retryCount}.  {ex.Message}";
                        logger.LogWarning(retryLogMessage);
                    });
        }
    }

    /// <summary>
    /// Waits grow linearly, i * 2: 2, 4 and 6 seconds for the default three retries.
    /// </summary>
    public static RetryPolicy RetryPolicyRunningCodeBlock
    {
        get
        {
            return Policy
                .Handle<Exception>()
                .WaitAndRetry(
                    NumberOfRetries,
                    i => TimeSpan.FromSeconds(i * 2),
                    (ex, timeSpan, retryCount, context) =>
                    {
                        context.TryGetValue("Logger", out var errorHandler);
                        var retryLogMessage =
                            $"Failed to run code block, retry #{retryCount}.  {ex.Message}";

                        (errorHandler as ILogger)?.LogWarning(retryLogMessage);

                        (errorHandler as IErrorLogger)?.AddToErrorLog(ex, retryLogMessage);
                    });
        }
    }

    /// <summary>
    /// Async counterpart with the same 2, 4, 6 second schedule, for awaited delegates.
    /// </summary>
    public static AsyncRetryPolicy RetryPolicyRunningCodeBlockAsync
    {
        get
        {
            return Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(
                    NumberOfRetries,
                    i => TimeSpan.FromSeconds(i * 2),
                    (ex, timeSpan, retryCount, context) =>
                    {
                        context.TryGetValue("Logger", out var errorHandler);
                        var retryLogMessage =
                            $"Failed to run code block, retry #{retryCount}.  {ex.Message}";

                        (errorHandler as ILogger)?.LogWarning(retryLogMessage);

                        (errorHandler as IErrorLogger)?.AddToErrorLog(ex, retryLogMessage);
                    });
        }
    }
    
    /// <summary>
    /// Longer waits of (i + 4) * 4: 20, 24 and 28 seconds for the default three retries.
    /// </summary>
    public static AsyncRetryPolicy RetryPolicyRunningTankLogixAsync
    {
        get
        {
            return Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(
                    NumberOfRetries,
                    i => TimeSpan.FromSeconds((i + 4) * 4),
                    (ex, timeSpan, retryCount, context) =>
                    {
                        context.TryGetValue("Logger", out var errorHandler);
                        var retryLogMessage =
                            $"Failed to run code block, retry #{retryCount}.  {ex.Message}";

                        (errorHandler as ILogger)?.LogWarning(retryLogMessage);

                        (errorHandler as IErrorLogger)?.AddToErrorLog(ex, retryLogMessage);
                    });
        }
    }
}
