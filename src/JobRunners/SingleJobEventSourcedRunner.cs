/*
 * Runs one event-sourced job and returns the domain events it produces. Any exception during
 * creation or the run becomes a single failed JobProcessingFinished event instead of propagating.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Events;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;

namespace TELTATRO.ETL.Core.JobRunners
{
    public class SingleJobEventSourcedRunner<TJobRunReturnValue, TIJob> : JobRunnerBase<TJobRunReturnValue, TIJob> where TJobRunReturnValue : IEnumerable<CQRS.Core.Base.DomainEvent> where TIJob : IJobEventSourced
    {
        public SingleJobEventSourcedRunner(IETLConfiguration etlConfiguration, IErrorLogger errorLogger, JobFactory jobFactory, IEntityRepository<JobRunState, Guid> jobRunStateRepository, JobSpecificationForRunning jobSpecificationForRunning, Guid correlationID, string serviceBusMessageID) : base(etlConfiguration, errorLogger, jobFactory, jobRunStateRepository, jobSpecificationForRunning, correlationID, serviceBusMessageID)
        {
        }

        public override async Task<TJobRunReturnValue> Run()
        {
            var result = new List<CQRS.Core.Base.DomainEvent>();
            try
            {
                // The shared job factory builds the job from the running specification.
                var job = this.JobFactory.GetJob(JobSpecificationForRunning);

                ErrorLogger.AddToSystemLog($"Run ES: {JobSpecificationForRunning.JobName}({JobSpecificationForRunning.Args?.FirstOrDefault()})", LogMetaData.Create(JobSpecificationForRunning.TenantCode));

                // Only an event-sourced job is run; any other job type is skipped, and the empty
                // list is returned.
                if (job is IJobEventSourced eventSourcedJob)
                {
                    // The cast through object needs TJobRunReturnValue to match the runtime type
                    // of the returned events; a mismatch throws InvalidCastException, which the
                    // catch below turns into a failed event.
                    return (TJobRunReturnValue)(object)eventSourcedJob.Run();
                }
            }
            catch (Exception ex)
            {
                // The failure event is keyed to the run's instance ID and carries a failed result
                // whose message adds the tenant code, so 'Timeout' for tenant T1 becomes "Timeout
                // Tenant: 'T1'".
                result.Add(new JobProcessingFinished()
                {
                    ID = Guid.NewGuid(),
                    AggregateID = JobSpecificationForRunning.InstanceID,
                    JobSpecification = JobSpecificationForRunning,
                    ProcessingArea = JobSpecificationForRunning.JobName,
                    JobRunResult = new JobRunResult(JobSpecificationForRunning.InstanceID, JobSpecificationForRunning)
                    {
                        CorrelationID = JobSpecificationForRunning.InstanceID,
                        FinishTime = DateTime.UtcNow,
                        ResultMessage = ex.Message + "  Tenant: '" + JobSpecificationForRunning.TenantCode + "'",
                        WasSuccessful = false,
                    },
                    Created = DateTime.UtcNow,
                });
            }

            return (TJobRunReturnValue)(object)result;
        }
    }
}
