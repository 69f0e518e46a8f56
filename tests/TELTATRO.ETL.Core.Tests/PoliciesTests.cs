/*
 * Tests the retry policies in Policies. The logger travels inside the Polly Context under the key
 * "Logger", and each retry is reported to it. Code-block policies log through an IErrorLogger,
 * while the configuration policy warns through an ILogger.
 */
using Polly;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.Core.Configuration;

namespace TELTATRO.ETL.Core.Tests;

public class PoliciesTests
{
    [Fact]
    public async Task CodeBlockPolicies_RetryAndLogEachRetryToTheLoggerInTheContext()
    {
        var log = new StringWriter();
        var context = new Context { ["Logger"] = new ConsoleErrorLogger(log) };
        var syncTries = 0;
        var asyncTries = 0;

        // Each delegate throws on its first call and returns the try count on the second, so the
        // result 2 proves exactly one retry.
        var syncResult = Policies.RetryPolicyRunningCodeBlock.Execute(_ => ++syncTries < 2 ? throw new TimeoutException("sync timed out") : syncTries, context);
        var asyncResult = await Policies.RetryPolicyRunningCodeBlockAsync.ExecuteAsync(_ => ++asyncTries < 2 ? throw new TimeoutException("async timed out") : Task.FromResult(asyncTries), context);

        Assert.Equal((2, 2), (syncResult, asyncResult));
        // Each policy logs one line for its one retry. No job is involved, so the line's prefix
        // has an empty tenant, the default correlation ID and no args.
        Assert.Equal(new[]
        {
            "ERROR [tenant='' correlationID=00000000-0000-0000-0000-000000000000 args=[]] Failed to run code block, retry #1.  sync timed out TimeoutException: sync timed out",
            "ERROR [tenant='' correlationID=00000000-0000-0000-0000-000000000000 args=[]] Failed to run code block, retry #1.  async timed out TimeoutException: async timed out"
        }, log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void ValidatingETLConfiguration_RetriesAndWarnsTheLogger()
    {
        var logger = new ListLogger();
        var etlConfiguration = new ETLConfiguration();
        var tries = 0;

        // The first try validates an empty configuration and throws. The second swaps in a valid
        // configuration and passes, so exactly one warning is logged.
        Policies.RetryPolicyValidatingETLConfiguration.Execute(_ =>
        {
            if (++tries == 2)
                etlConfiguration = TestHost.Configure();
            etlConfiguration.Validate();
        }, new Context { ["Logger"] = logger });

        Assert.Equal(new[] { "Warning: Failed to validate ETL Configuration, retry #1.  Environment name is not configured" }, logger.Lines);
    }
}
