/*
 * Abstract base for job runners. It holds the configuration, logger, job factory, run-state
 * repository, job specification, correlation ID and message ID that a derived Run uses to do its
 * work and return a TJobRunReturnValue.
 */
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;


namespace TELTATRO.ETL.Core.JobRunners;

public abstract class JobRunnerBase<TJobRunReturnValue, TIJob>
    where TIJob : IJobBase
{
    /// <summary>
    /// These fields are set once by the constructor and are read-only afterwards, so a runner stays
    /// bound to one specification and one correlation ID for its whole lifetime.
    /// </summary>
    protected readonly IETLConfiguration ETLConfiguration;
    protected readonly IErrorLogger ErrorLogger;
    protected readonly JobFactory JobFactory;
    protected readonly JobSpecificationForRunning JobSpecificationForRunning;
    protected readonly Guid CorrelationID;
    protected readonly string ServiceBusMessageID;
    protected readonly IEntityRepository<JobRunState, Guid> JobRunStateRepository;

    /// <summary>
    /// Each derived runner decides what Run returns; the pair runner, for example, returns a
    /// finished JobRunReport.
    /// </summary>
    public abstract Task<TJobRunReturnValue> Run();

    protected JobRunnerBase(IETLConfiguration etlConfiguration,
        IErrorLogger errorLogger,
        JobFactory jobFactory,
        IEntityRepository<JobRunState, Guid> jobRunStateRepository,
        JobSpecificationForRunning jobSpecificationForRunning,
        Guid correlationID,
        string serviceBusMessageID)
    {
        ErrorLogger = errorLogger;
        JobFactory = jobFactory;
        ETLConfiguration = etlConfiguration;
        JobSpecificationForRunning = jobSpecificationForRunning;
        CorrelationID = correlationID;
        ServiceBusMessageID = serviceBusMessageID;
        JobRunStateRepository = jobRunStateRepository;
    }
}
