using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Events;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
using TELTATRO.ETL.Core.JobRunners;

namespace TELTATRO.ETL.Core.Tests;

/// <summary>
/// Tests how the job runner factory picks a runner for each job kind and what each runner returns
/// or throws. The kinds are single job, parallel job, ETL pair, job set and event-sourced job.
/// Errors go through ConsoleErrorLogger into the StringWriter _log so tests can search the log
/// text. The test jobs record their runs in static dictionaries keyed by InstanceID, which is why
/// each test looks up its own run's instance ID.
/// </summary>
public class JobRunnerTests
{
    /// <summary>
    /// xUnit creates a new instance of this class for each test, so each test starts with an empty
    /// log.
    /// </summary>
    private readonly StringWriter _log = new();
    private readonly IErrorLogger _errorLogger;

    public JobRunnerTests()
    {
        _errorLogger = new ConsoleErrorLogger(_log);
    }

    /// <summary>
    /// Builds a factory with the given configuration and the optional run-state repository and CRUD
    /// configuration. It gets a runner with a new correlation ID and no service-bus message ID,
    /// then runs it.
    /// </summary>
    private async Task<JobRunReport> Run(ETLConfiguration etlConfiguration, JobSpecificationForRunning jobSpecificationForRunning,
        RecordingRunStateRepository? jobRunStateRepository = null, ICRUDConfiguration? crudConfiguration = null) =>
        await TestHost.Factory<JobRunReport, IJob>(etlConfiguration, _errorLogger, jobRunStateRepository, crudConfiguration)
            .GetJobRunner(jobSpecificationForRunning, Guid.NewGuid(), null).Run();

    [Fact]
    public async Task SingleJob_RunsThroughTheJobFactoryAndRecordsItsRunState()
    {
        var jobRunStateRepository = new RecordingRunStateRepository();
        var etlConfiguration = TestHost.Configure();
        var runner = TestHost.Factory<JobRunReport, IJob>(etlConfiguration, _errorLogger, jobRunStateRepository)
            .GetJobRunner(TestHost.Spec(nameof(EchoJob), "a"), Guid.NewGuid(), "message-1");

        var report = await runner.Run();

        Assert.IsType<SingleJobRunner<JobRunReport, IJob>>(runner);
        Assert.True(report.WasSuccessful);
        Assert.Equal("EchoJob:a", Assert.Single(report.JobRunResults).ResultMessage);
        // Run state is written twice under the tenant and job name: Started before the job, then
        // NotRunning after.
        Assert.Equal(new[] { "T1-EchoJob:Started", "T1-EchoJob:NotRunning" }, jobRunStateRepository.Upserts);
    }

    [Fact]
    public async Task SingleJob_ReturnsAndLogsAFailedReport()
    {
        // A failing single job does not throw. The runner returns an unsuccessful report with the
        // job's message and logs the failure.
        var report = await Run(TestHost.Configure(), TestHost.Spec(nameof(FailingJob)));

        Assert.False(report.WasSuccessful);
        Assert.Equal("failing on purpose", report.ErrorMessage);
        Assert.Contains("ERROR", _log.ToString());
        Assert.Contains("Job 'FailingJob' failed.  ERROR: failing on purpose", _log.ToString());
    }

    [Fact]
    public async Task UnknownJobNames_AreRefused()
    {
        var etlConfiguration = TestHost.Configure();
        etlConfiguration.JobSpecification["NoSuchType"] = new JobSpecification { JobName = "NoSuchType" };

        // A name missing from the configuration fails in GetJobRunner itself. A configured name
        // with no job type fails only when the runner runs, after Started is recorded, and
        // NotRunning is still written. A result type the factory does not handle also throws.
        var notConfigured = Assert.Throws<Exception>(() => TestHost.Factory<JobRunReport, IJob>(etlConfiguration, _errorLogger).GetJobRunner(TestHost.Spec("NotConfigured"), Guid.NewGuid(), null));
        var jobRunStateRepository = new RecordingRunStateRepository();
        var noJobType = await Assert.ThrowsAsync<ArgumentException>(() => Run(etlConfiguration, TestHost.Spec("NoSuchType"), jobRunStateRepository));
        Assert.Throws<Exception>(() => TestHost.Factory<object, IJob>(etlConfiguration, _errorLogger).GetJobRunner(TestHost.Spec(nameof(EchoJob)), Guid.NewGuid(), null));

        Assert.Contains("Could not GetJobRunner for job 'NotConfigured'", notConfigured.Message);
        Assert.Contains("Could not find job 'NoSuchType'", noJobType.Message);
        Assert.Equal(new[] { "T1-NoSuchType:Started", "T1-NoSuchType:NotRunning" }, jobRunStateRepository.Upserts);
    }

    /// <summary>
    /// "throw-once" fails its first try and succeeds on retry, and the retry is logged. "fail" adds
    /// an error event and makes the reduced result fail. The finalizer records one outcome per
    /// instance, matching the report's success.
    /// </summary>
    [Theory]
    [InlineData(true, 3, false, "1", "2", "throw-once")]
    [InlineData(false, 1, false, "1", "fail")]
    [InlineData(true, 1, true, "throw-once")]
    public async Task ParallelJob_RunsEachValueReducesTheResultsAndFinalizesWithTheOutcome(bool expectedSuccess, int expectedRecords, bool throughParallelJobFactory, params string[] values)
    {
        var jobSpecificationForRunning = TestHost.Spec(nameof(ParallelTestJob), values);

        var report = throughParallelJobFactory
            ? await TestHost.Factory<JobRunReport, IParallelJob>(TestHost.Configure(), _errorLogger).GetJobRunner(jobSpecificationForRunning, Guid.NewGuid(), null).Run()
            : await Run(TestHost.Configure(), jobSpecificationForRunning);

        // Results from all values are reduced to a single result. Its OutRowCount counts only the
        // values that succeeded.
        var reduced = Assert.Single(report.JobRunResults);
        Assert.Equal(expectedSuccess, report.WasSuccessful);
        Assert.Equal(nameof(ParallelTestJob), reduced.JobName);
        Assert.Equal(expectedRecords, Assert.Single(reduced.RecordCountReports).OutRowCount);
        Assert.Equal(!expectedSuccess, reduced.JobErrorEvents.Any(x => x.Message == "value fail failed"));
        Assert.Equal(new[] { expectedSuccess }, ParallelTestJob.Finalized[jobSpecificationForRunning.InstanceID]);
        Assert.Equal(expectedSuccess, _log.ToString().Contains("first try fails Context: API=throw-once"));
    }

    [Fact]
    public async Task ETLPair_RunsExtractCleanAndLoadWithTheExtractsOutputFileAppended()
    {
        // Extract takes the parent's "x" because it has no args, and clean keeps its own arg. Load
        // gets the extract result message "EchoJob:x" appended as an extra arg. A pair with only
        // an extract job runs just that job.
        var pair = new JobETLPair { Name = "Pair", ExtractJob = nameof(EchoJob), CleanPrepJob = "EchoJob|clean", LoadJob = "EchoJob|load" };
        var extractOnly = new JobETLPair { Name = "ExtractOnly", ExtractJob = "EchoJob|extract" };
        var jobSpecificationForRunning = TestHost.Spec("Pair", "x");
        var extractOnlySpecificationForRunning = TestHost.Spec("ExtractOnly");

        var report = await Run(TestHost.Configure([pair]), jobSpecificationForRunning);
        var extractOnlyReport = await Run(TestHost.Configure([extractOnly]), extractOnlySpecificationForRunning);

        Assert.True(report.WasSuccessful);
        Assert.Equal(3, report.JobRunResults.Count);
        Assert.Equal(3, report.NumberSuccessfulJobThreads);
        Assert.Equal(new[] { "x", "clean", "load|EchoJob:x" }, EchoJob.Runs[jobSpecificationForRunning.InstanceID].Select(x => string.Join("|", x.Args)));
        Assert.Equal("EchoJob:extract", Assert.Single(extractOnlyReport.JobRunResults).ResultMessage);
    }

    [Fact]
    public async Task ETLPair_StopsAtAFailingStep()
    {
        var pair = new JobETLPair { Name = "Pair", ExtractJob = nameof(FailingJob), LoadJob = nameof(EchoJob) };
        var jobSpecificationForRunning = TestHost.Spec("Pair", "x");

        // Unlike a single job, a failing extract step makes the pair throw, with the job's error
        // as the inner exception. Load never runs, so EchoJob records no run for this instance.
        var error = await Assert.ThrowsAsync<Exception>(() => Run(TestHost.Configure([pair]), jobSpecificationForRunning));

        Assert.Equal("Extract job failed!", error.Message);
        Assert.Equal("failing on purpose", error.InnerException!.Message);
        Assert.False(EchoJob.Runs.ContainsKey(jobSpecificationForRunning.InstanceID));
    }

    [Fact]
    public async Task JobSet_RunsEachChildInOrderWithTheParentsTenantCRUDConfigurationAndDeleteFirst()
    {
        // The first child keeps its own arg, and the second, having none, takes the parent's. Both
        // carry the tenant, the delete-first flag and the same CRUD configuration instance passed
        // to the factory.
        var jobSet = new JobSet { Name = "Set", Jobs = ["EchoJob|first", nameof(EchoJob)] };
        var crudConfiguration = new CRUDConfiguration { QueryServiceBaseURL = "http://127.0.0.1:1/query" };
        var jobSpecificationForRunning = TestHost.Spec("Set", "parent-arg");

        var report = await Run(TestHost.Configure(jobSets: [jobSet]), jobSpecificationForRunning, crudConfiguration: crudConfiguration);

        var children = EchoJob.Runs[jobSpecificationForRunning.InstanceID].ToArray();
        Assert.True(report.WasSuccessful);
        Assert.Equal(2, report.JobRunResults.Count);
        Assert.Equal(new[] { "first", "parent-arg" }, children.Select(x => x.Args.Single()));
        Assert.All(children, child => Assert.Equal(("T1", true), (child.TenantCode, child.DeleteRecordsFirstBeforeInsert)));
        Assert.All(children, child => Assert.Same(crudConfiguration, child.CRUDConfiguration));
    }

    [Fact]
    public async Task JobSet_WithNoJobsGivesAFailedReport()
    {
        // An empty job set returns a failed report with this message instead of throwing.
        var report = await Run(TestHost.Configure(jobSets: [new JobSet { Name = "Empty", Jobs = [] }]), TestHost.Spec("Empty"));

        Assert.False(report.WasSuccessful);
        Assert.Equal("No jobs in job set 'Empty'. Please check the jobs configuration.", report.ErrorMessage);
    }

    [Theory]
    [InlineData("a", "b")]
    [InlineData("throw")]
    public async Task EventSourcedJob_ReturnsTheJobsEventsOrOneUnsuccessfulFinish(params string[] args)
    {
        var jobSpecificationForRunning = TestHost.Spec(nameof(EventSourcedTestJob), args);
        var runner = TestHost.Factory<IEnumerable<DomainEvent>, IJobEventSourced>(TestHost.Configure(), _errorLogger)
            .GetJobRunner(jobSpecificationForRunning, Guid.NewGuid(), null);

        var events = (await runner.Run()).ToArray();

        // Every event, in either case, carries the run's InstanceID as its aggregate ID.
        Assert.All(events, domainEvent => Assert.Equal(jobSpecificationForRunning.InstanceID, domainEvent.AggregateID));
        if (args[0] == "throw")
        {
            // When the job throws, the runner returns just one unsuccessful finish event whose
            // message has the tenant appended.
            var finished = Assert.IsType<JobProcessingFinished>(Assert.Single(events));
            Assert.False(finished.JobRunResult.WasSuccessful);
            Assert.Equal("boom  Tenant: 'T1'", finished.JobRunResult.ResultMessage);
        }
        else
        {
            Assert.Equal(new[] { typeof(JobProcessingStarted), typeof(ProgressReported), typeof(ProgressReported), typeof(JobProcessingFinished) }, events.Select(x => x.GetType()));
        }
    }
}
