/*
 * Chooses and builds the runner for a job from the generic job interface, the return type, and
 * where the job name appears in the ETL configuration. For IJob or IParallelJob runs returning
 * JobRunReport, the name is looked up as a single job specification, then as an ETL pair, then as
 * a job set. For IJobEventSourced runs returning domain events, only single job specifications are
 * supported. Every runner receives the same configuration, logger, job factory, state repository,
 * correlation ID and message ID. Only the job set runner also gets the CRUD configuration and the
 * Polly context.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
using TELTATRO.ETL.Core.JobRunners;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.CQRS.Core.Base;
using Polly;
namespace TELTATRO.ETL.Core;

public class JobRunnerFactory<TJobRunReturnValue, TIJob> : IJobRunnerFactory<TJobRunReturnValue, TIJob>
    where TIJob : IJobBase
{
    private readonly IETLConfiguration _etlConfiguration;
    private readonly ICRUDConfiguration _crudConfiguration;
    private readonly IErrorLogger _errorLogger;
    private readonly IEntityRepository<JobRunState, Guid> _jobRunStateRepository;
    private readonly JobFactory _jobFactory;
    private readonly Context _context;

    public JobRunnerFactory(
        IETLConfiguration etlConfiguration,
        ICRUDConfiguration crudConfiguration,
        IErrorLogger errorLogger,
        IEntityRepository<JobRunState, Guid> jobRunStateRepository,
        JobFactory jobFactory,
        Context context)
    {
        _etlConfiguration = etlConfiguration;
        _crudConfiguration = crudConfiguration;
        _errorLogger = errorLogger;
        _jobRunStateRepository = jobRunStateRepository;
        _jobFactory = jobFactory;
        _context = context;
    }

    public JobRunnerBase<TJobRunReturnValue, TIJob> GetJobRunner(
        JobSpecificationForRunning jobSpecificationForRunning,
        Guid correlationID,
        string serviceBusMessageID)
    {
        // These runners return a JobRunReport; any other return type falls through to the throw
        // below.
        if ((typeof(TIJob) == typeof(IJob) || typeof(TIJob) == typeof(IParallelJob)) && typeof(TJobRunReturnValue) == typeof(JobRunReport))
        {
            // Lookup order sets precedence: a name that is both a job specification and a pair or
            // set runs as a single job. Each "as" cast yields a non-null runner, because the
            // checks above fix TJobRunReturnValue to JobRunReport.
            if (_etlConfiguration.JobSpecification.ContainsKey(jobSpecificationForRunning.JobName))
                return new SingleJobRunner<JobRunReport, TIJob>(_etlConfiguration, _errorLogger, _jobFactory, _jobRunStateRepository, jobSpecificationForRunning, correlationID, serviceBusMessageID) as JobRunnerBase<TJobRunReturnValue, TIJob>;

            // A null JobETLPairs or JobSets counts as not found, while JobSpecification is
            // dereferenced directly.
            var isETLPair = _etlConfiguration.JobETLPairs?.FirstOrDefault(j => j.Name == jobSpecificationForRunning.JobName) != null;
            if (isETLPair)
                return new ETLPairJobRunner<JobRunReport, TIJob>(_etlConfiguration, _errorLogger, _jobFactory, _jobRunStateRepository, jobSpecificationForRunning, correlationID, serviceBusMessageID) as JobRunnerBase<TJobRunReturnValue, TIJob>;

            var isJobSet = _etlConfiguration.JobSets?.FirstOrDefault(j => j.Name == jobSpecificationForRunning.JobName) != null;
            if (isJobSet)
                return new JobSetRunner<JobRunReport, TIJob>(_etlConfiguration, _crudConfiguration, _errorLogger, _jobFactory, _jobRunStateRepository, jobSpecificationForRunning, correlationID, serviceBusMessageID, _context) as JobRunnerBase<TJobRunReturnValue, TIJob>;
        } 
        else if (typeof(TIJob) == typeof(IJobEventSourced) && typeof(TJobRunReturnValue) == typeof(IEnumerable<DomainEvent>))
        {
            if (_etlConfiguration.JobSpecification.ContainsKey(jobSpecificationForRunning.JobName))
                return new SingleJobEventSourcedRunner<IEnumerable<DomainEvent>, IJobEventSourced>(_etlConfiguration, _errorLogger, _jobFactory, _jobRunStateRepository, jobSpecificationForRunning, correlationID, serviceBusMessageID) as JobRunnerBase<TJobRunReturnValue, TIJob>;
        }
        // Reached for an unknown name, for any other pair of type arguments, and for an
        // event-sourced job named only as a pair or set.
        throw new Exception($"Could not GetJobRunner for job '{jobSpecificationForRunning.JobName}'  type of job: {typeof(TIJob).FullName}");
    }
}
