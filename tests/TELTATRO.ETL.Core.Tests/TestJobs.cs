/*
 * Supplies the job, alert, repository and logger test doubles, plus a TestHost that wires the ETL
 * configuration and runner factory to this test assembly. Configure and Factory both point at
 * JobAssembly, so the job classes here are the ones the engine can look up. The jobs leave their
 * traces in static concurrent collections keyed by the instance ID of their specification, so a
 * test can find what its own run did even when runs happen in parallel or other tests run at the
 * same time. StartDataListService gives a live HTTP endpoint on a loopback port for service-level
 * tests.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly;
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.DataListService;
using TELTATRO.ETL.Core.Alerts;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Events;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
using TELTATRO.IdentityClient.Basic.AccessToken.Providers;

namespace TELTATRO.ETL.Core.Tests;

/// <summary>
/// Succeeds with the message "EchoJob:" and its arguments, and records the specification it ran
/// with under its instance ID.
/// </summary>
public class EchoJob(JobSpecificationForRunning jobSpecificationForRunning, IErrorLogger errorLogger) : IJob
{
    /// <summary>
    /// Static and shared by every EchoJob. A test reads the queue under its own spec's InstanceID,
    /// and each run appends to that queue in order.
    /// </summary>
    public static readonly ConcurrentDictionary<Guid, ConcurrentQueue<JobSpecificationForRunning>> Runs = new();

    public string ShortCode => "ECHO";

    public JobRunResult Run()
    {
        Runs.GetOrAdd(jobSpecificationForRunning.InstanceID, _ => new()).Enqueue(jobSpecificationForRunning);
        var result = new JobRunResult(jobSpecificationForRunning.InstanceID, jobSpecificationForRunning);
        // A null Args counts as empty. For example, args ["a","b"] give "EchoJob:a,b" and no args
        // give "EchoJob:".
        result.Finish(resultMessage: $"EchoJob:{string.Join(",", jobSpecificationForRunning.Args ?? [])}");
        return result;
    }
}

/// <summary>
/// Never throws; it always finishes its result as unsuccessful with a fixed message.
/// </summary>
public class FailingJob(JobSpecificationForRunning jobSpecificationForRunning, IErrorLogger errorLogger) : IJob
{
    public string ShortCode => "FAIL";

    public JobRunResult Run()
    {
        var result = new JobRunResult(jobSpecificationForRunning.InstanceID, jobSpecificationForRunning);
        result.Finish(false, "failing on purpose");
        return result;
    }
}

/// <summary>
/// One run per argument: "fail" fails, "throw-once" throws on its first try, anything else counts
/// one record. Records what its finalize hook is told under its instance ID.
/// </summary>
public class ParallelTestJob(JobSpecificationForRunning jobSpecificationForRunning, IErrorLogger errorLogger) : IParallelJob
{
    /// <summary>
    /// Holds one flag per FinalizeAfterAllRuns call, queued under the instance ID. A test can check
    /// both the outcome that was passed and that finalize ran exactly once.
    /// </summary>
    public static readonly ConcurrentDictionary<Guid, ConcurrentQueue<bool>> Finalized = new();
    /// <summary>
    /// The counter belongs to the job instance and is raised with Interlocked because Run may be
    /// called from several threads. Only the first "throw-once" call on an instance sees 1 and
    /// throws; every later call, including a retry, goes through.
    /// </summary>
    private int _throws;

    public string ShortCode => "PARALLEL";
    /// <summary>
    /// A new Guid is made for each job instance, not taken from the specification.
    /// </summary>
    public Guid CorrelationID { get; } = Guid.NewGuid();
    public IEnumerable<string> GetIteratorValues() => jobSpecificationForRunning.Args;
    public void InitializeBeforeAllRuns() { }

    public JobRunResult Run(string iteratorValue)
    {
        if (iteratorValue == "throw-once" && Interlocked.Increment(ref _throws) == 1)
            throw new InvalidOperationException("first try fails");

        var result = new JobRunResult(jobSpecificationForRunning.InstanceID, jobSpecificationForRunning);
        if (iteratorValue == "fail")
            result.Finish(false, $"value {iteratorValue} failed");
        else
            result.Finish(recordCountReport: new RecordCountReport(iteratorValue, 1));
        return result;
    }

    public void FinalizeAfterAllRuns(bool wasSuccessful) =>
        Finalized.GetOrAdd(jobSpecificationForRunning.InstanceID, _ => new()).Enqueue(wasSuccessful);
}

/// <summary>
/// Started, one progress event per argument, finished; the argument "throw" makes it throw.
/// </summary>
public class EventSourcedTestJob(JobSpecificationForRunning jobSpecificationForRunning, IErrorLogger errorLogger) : IJobEventSourced
{
    public string ShortCode => "EVENTS";

    public IEnumerable<DomainEvent> Run()
    {
        // The check runs before any event is built, so a "throw" argument yields no events at all.
        if (jobSpecificationForRunning.Args.Contains("throw"))
            throw new InvalidOperationException("boom");

        var events = new List<DomainEvent> { JobProcessingStarted.CreateFromJobSpecification(jobSpecificationForRunning) };
        // Progress is numbered from 1 against the argument count. Args ["x","y"] give (1 of 2) and
        // (2 of 2), so the job returns N+2 events in total.
        events.AddRange(jobSpecificationForRunning.Args.Select((_, i) => ProgressReported.CreateFromJobSpecification(jobSpecificationForRunning, i + 1, jobSpecificationForRunning.Args.Length)));
        // The finished event is built from a new JobRunResult on which Finish is never called.
        events.Add(JobProcessingFinished.CreateFromJobSpecificationAndRunResult(jobSpecificationForRunning, new JobRunResult(jobSpecificationForRunning.InstanceID, jobSpecificationForRunning)));
        return events;
    }
}

/// <summary>
/// The alert text and recipient are fixed by the constructor so that tests can build any alert they
/// need.
/// </summary>
public class TestAlert(string alertText, AlertRecipient alertRecipient) : AlertType
{
    public override string AlertText => alertText;
    public override AlertRecipient AlertRecipient => alertRecipient;
}

/// <summary>
/// Records each run state as it is written, as "FriendlyID:RunState".
/// </summary>
public class RecordingRunStateRepository : IEntityRepository<JobRunState, Guid>
{
    public ConcurrentQueue<string> Upserts { get; } = new();

    public Task<JobRunState> UpsertMatchedOnFriendlyID(JobRunState entity)
    {
        // Each write is stored as text so tests can compare the order of state changes. The entity
        // is returned unchanged.
        Upserts.Enqueue($"{entity.FriendlyID}:{entity.RunState}");
        return Task.FromResult(entity);
    }
}

public class ListLogger : ILogger
{
    public ConcurrentQueue<string> Lines { get; } = new();
    /// <summary>
    /// Scopes are not supported, and IsEnabled returns true, so every log level is captured.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// Each line reads "Level: formatted message", with the exception passed to the formatter.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Lines.Enqueue($"{logLevel}: {formatter(state, exception)}");
}

public static class TestHost
{
    public static Assembly JobAssembly => typeof(TestHost).Assembly;

    public static ETLConfiguration Configure(JobETLPair[]? jobETLPairs = null, JobSet[]? jobSets = null)
    {
        // Null job pairs or job sets become empty arrays, so configuration never sees null
        // collections.
        var etlConfiguration = new ETLConfiguration { EnvironmentName = "Test", JobETLPairs = jobETLPairs ?? [], JobSets = jobSets ?? [] };
        // Errors raised while populating the configuration are written to TextWriter.Null and so
        // discarded.
        etlConfiguration.PopulateJobConfigurationsFrom(JobAssembly, new ConsoleErrorLogger(TextWriter.Null));
        return etlConfiguration;
    }

    /// <summary>
    /// When no repository or CRUD configuration is given, a new RecordingRunStateRepository and a
    /// default CRUDConfiguration are used. The JobFactory can resolve jobs only from the test
    /// assembly, keyed by its full name.
    /// </summary>
    public static JobRunnerFactory<TJobRunReturnValue, TIJob> Factory<TJobRunReturnValue, TIJob>(IETLConfiguration etlConfiguration,
        IErrorLogger errorLogger, IEntityRepository<JobRunState, Guid>? jobRunStateRepository = null, ICRUDConfiguration? crudConfiguration = null)
        where TIJob : IJobBase =>
        new(etlConfiguration, crudConfiguration ?? new CRUDConfiguration(), errorLogger, jobRunStateRepository ?? new RecordingRunStateRepository(),
            new JobFactory(new Dictionary<string, Assembly> { [JobAssembly.FullName!] = JobAssembly }, errorLogger), new Context());

    /// <summary>
    /// Tenant "T1", store "store" and connection "connection" are fixed. Each call passes a new
    /// Guid, so every spec gets its own instance ID and its own entry in the static run records.
    /// </summary>
    public static JobSpecificationForRunning Spec(string jobName, params string[] args) =>
        new JobSpecification { JobName = jobName, TenantCode = "T1", DataStoreName = "store", Args = args }
            .AddRunningConfigurationFromParts(Guid.NewGuid(), "connection");

    /// <summary>
    /// Starts the data-list stand-in on a free port and gives a B3CRUDService whose query side
    /// reads under queryPath of its base URL.
    /// </summary>
    public static (DataListServer Server, B3CRUDService Service) StartDataListService(string queryPath = "")
    {
        var baseURL = $"http://127.0.0.1:{FreePort()}/datalists";
        var server = new DataListServer(baseURL);
        server.Start();
        var httpClientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        // queryPath is appended only to the query URL. Writes always go to the base URL, which
        // lets a test point queries at a different route.
        var crudConfiguration = new CRUDConfiguration { QueryServiceBaseURL = baseURL + queryPath, WriteServiceBaseURL = baseURL };
        return (server, new B3CRUDService(crudConfiguration, httpClientFactory, new LocalAccessTokenProviderFactory()));
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system choose a free port, which is read and released so the
        // server can bind it next.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
