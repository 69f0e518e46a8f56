using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Polly;
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.DataListService;
using TELTATRO.ETL.Core;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Converters;
using TELTATRO.ETL.Core.Domain.Events;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
using TELTATRO.ETL.Core.Example;
using TELTATRO.IdentityClient.Basic.AccessToken.Providers;
using TELTATRO.IdentityClient.Basic.Queries;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;

// A host of the library: dotnet run --project example -- NAME [ARGS...]
const int DataListServicePort = 5071;
// The tenant and store names are used both in the job specification and for the seeded user
// settings.
const string TenantCode = "DEMO";
const string DataStoreName = "demo";

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- NAME [ARGS...]");
    return 1;
}

var errorLogger = new ConsoleErrorLogger();

// The job plug-ins: this example's own assembly, found in its output folder.
var jobAssembly = new JobAssemblyLoader().GetAssembly(AppContext.BaseDirectory, Path.GetFileName(typeof(ExtractNumbers).Assembly.Location))!;
var jobAssemblyCache = new JobAssemblyCache();
jobAssemblyCache.AddJobAssembly(jobAssembly);

// The pair and the set refer to jobs by class name, and the set includes the pair by its own name.
// PopulateJobConfigurationsFrom reads the jobs from the loaded assembly before Validate runs.
var etlConfiguration = new ETLConfiguration
{
    EnvironmentName = "Example",
    SendSystemAlerts = true,
    SendUserAlerts = true,
    JobETLPairs = [new JobETLPair { Name = "NumbersPair", ExtractJob = nameof(ExtractNumbers), LoadJob = nameof(LoadNumbers) }],
    JobSets = [new JobSet { Name = "NumbersSet", Jobs = [nameof(SumNumbersInParallel), "NumbersPair"] }]
};
etlConfiguration.PopulateJobConfigurationsFrom(jobAssembly, errorLogger);
etlConfiguration.Validate();

// The data-list service, with one user opted in to email alerts, one not, and one opted in but
// unknown to identity.
var dataListServiceURL = $"http://127.0.0.1:{DataListServicePort}/datalists";
var crudConfiguration = new CRUDConfiguration { QueryServiceBaseURL = dataListServiceURL, WriteServiceBaseURL = dataListServiceURL };
// Disposing closes the listener at exit. The server must be started before the upserts below.
using var dataListServer = new DataListServer(dataListServiceURL);
dataListServer.Start();
var httpClientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
// The token provider issues a random token on each call. The local server accepts it because it
// checks only for the Bearer prefix.
var b3CRUDService = new B3CRUDService(crudConfiguration, httpClientFactory, new LocalAccessTokenProviderFactory());
// ada opts in and is known to identity, bob opts out, and ghost opts in but is missing from the
// directory below. The flags are stored as text.
foreach (var (userID, emailAlerts) in new[] { ("ada", "true"), ("bob", "false"), ("ghost", "true") })
    await b3CRUDService.Upsert("UserSetting", userID, DataStoreName, new { UserID = userID, EmailAlerts = emailAlerts });

var identityDirectory = new InMemoryIdentityDirectory();
identityDirectory.Add(new IdentityUser { ID = "ada", FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.com" });
identityDirectory.Add(new IdentityUser { ID = "bob", FirstName = "Bob", LastName = "Moore", Email = "bob@example.com" });

var serviceBus = new InMemoryServiceBus<Saga>();
var jobRunStateRepository = new InMemoryEntityRepository<JobRunState>();
var jobFactory = new JobFactory(jobAssemblyCache.JobAssemblies, errorLogger);
// For "-- SumNumbersInParallel 2 5", JobName is SumNumbersInParallel and Args is ["2","5"]; with
// only a name, Args is empty.
var jobSpecificationForRunning = new JobSpecification { JobName = args[0], TenantCode = TenantCode, DataStoreName = DataStoreName, Args = args[1..] }
    .AddRunningConfigurationFromParts(Guid.NewGuid(), "in-memory")
    .AddCRUDServiceConfiguration(crudConfiguration);

try
{
    // Only an exported type with exactly this name that implements IJobEventSourced takes the
    // event path. Every other name uses the report runner.
    if (jobAssembly.ExportedTypes.Any(t => t.Name == args[0] && t.IsAssignableTo(typeof(IJobEventSourced))))
    {
        var eventSourcedRunner = new JobRunnerFactory<IEnumerable<DomainEvent>, IJobEventSourced>(etlConfiguration, crudConfiguration, errorLogger, jobRunStateRepository, jobFactory, new Context())
            .GetJobRunner(jobSpecificationForRunning, Guid.NewGuid(), null);
        foreach (var domainEvent in await eventSourcedRunner.Run())
        {
            Console.WriteLine(domainEvent switch
            {
                JobProcessingStarted started => $"Event: started '{started.ProcessingArea}' for {started.TenantCode}",
                ProgressReported progress => $"Event: progress {progress.ProcessedRecordCount}/{progress.ProjectedTotalRecordCount} = {progress.PercentComplete}%",
                JobProcessingFinished finished => $"Event: finished {finished.JobRunResult}",
                _ => $"Event: {domainEvent.GetType().Name}"
            });
        }
        return 0;
    }

    var runner = new JobRunnerFactory<JobRunReport, IJob>(etlConfiguration, crudConfiguration, errorLogger, jobRunStateRepository, jobFactory, new Context())
        .GetJobRunner(jobSpecificationForRunning, Guid.NewGuid(), null);
    var report = await runner.Run();

    Console.WriteLine($"Report: {report}");
    // JobRunResults may be null, in which case it is treated as empty.
    foreach (var jobRunResult in report.JobRunResults ?? [])
    {
        Console.WriteLine($"  Result: {jobRunResult} [{string.Join("; ", jobRunResult.RecordCountReports)}]");
        foreach (var jobErrorEvent in jobRunResult.JobErrorEvents)
            Console.WriteLine($"    Error: {jobErrorEvent.Message}");
    }
    foreach (var jobRunState in jobRunStateRepository.Entities)
        Console.WriteLine($"Run state {jobRunState.FriendlyID}: {jobRunState.RunState}");

    // The report is written and read back with the same converter, so the printed read-back shows
    // what survives serialization.
    var reportJson = JsonConvert.SerializeObject(report, new JobRunReportJsonConverter());
    var reportReadBack = JsonConvert.DeserializeObject<JobRunReport>(reportJson, new JobRunReportJsonConverter())!;
    Console.WriteLine($"Report JSON ({reportJson.Length} characters) read back: {reportReadBack}");

    // Both alert flags are on in this configuration. Any emails arrive as Saga messages on the
    // Workflow queue of the in-memory bus.
    await report.SendAllAlerts(report.JobSpecification, serviceBus, b3CRUDService, identityDirectory, errorLogger,
        etlConfiguration.SendUserAlerts, etlConfiguration.SendSystemAlerts);
    foreach (var message in serviceBus.GetMessages(KnownService.Workflow))
    {
        // TypeNameHandling.All lets type names embedded in the JSON decide the concrete types.
        var saga = JsonConvert.DeserializeObject<Saga>(message, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All })!;
        foreach (var email in saga.EmailTasks)
            Console.WriteLine($"Saga '{saga.Name}' ({saga.TenantCode}): email to {email.ToName} <{email.ToEmail}>: {email.Body.ReplaceLineEndings(" ").Trim()}");
    }
    return 0;
}
catch (Exception ex)
{
    // Only the outer message and one inner message are printed; deeper causes are dropped.
    Console.Error.WriteLine($"{ex.Message}{(ex.InnerException is null ? "" : " " + ex.InnerException.Message)}");
    return 1;
}
