/*
 * Factory returning a job runner for a running spec, typed by the run's return value and job
 * interface, given a correlation ID and an optional service bus message ID.
 */
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
using TELTATRO.ETL.Core.JobRunners;

namespace TELTATRO.ETL.Core;

public interface IJobRunnerFactory<TJobRunReturnValue, TIJob> where TIJob : IJobBase
{
    JobRunnerBase<TJobRunReturnValue, TIJob> GetJobRunner(JobSpecificationForRunning jobSpecificationForRunning,
        Guid correlationID, string? serviceBusMessageID);
}
