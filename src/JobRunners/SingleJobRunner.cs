/*
 * Runs one job, either parallel or single, and wraps its results in a finished report. The run
 * state for the tenant and job is written as Started first and as NotRunning afterwards. Failures
 * are written to the error log together with the instance ID.
 */
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
using System.Collections.Generic;

namespace TELTATRO.ETL.Core.JobRunners
{
    public class SingleJobRunner<TJobRunReturnValue, TIJob> : JobRunnerBase<TJobRunReturnValue, TIJob> where TJobRunReturnValue : JobRunReport where TIJob : IJobBase
    {
        public SingleJobRunner(IETLConfiguration etlConfiguration, IErrorLogger errorLogger, JobFactory jobFactory, IEntityRepository<JobRunState, Guid> jobRunStateRepository, JobSpecificationForRunning jobSpecificationForRunning, Guid correlationID, string serviceBusMessageID) : base(etlConfiguration, errorLogger, jobFactory, jobRunStateRepository, jobSpecificationForRunning, correlationID, serviceBusMessageID)
        {
        }

        public override async Task<TJobRunReturnValue> Run()
        {
            var jobRunState = new JobRunState(JobSpecificationForRunning.TenantCode, JobSpecificationForRunning.JobName, RunState.Started);
            // State is written as Started before the job is built, and set back to NotRunning
            // even when creation or the run throws.
            await JobRunStateRepository.UpsertMatchedOnFriendlyID(jobRunState);

            // The report's stopwatch starts here, so the recorded time includes job creation.
            var report = new JobRunReport(JobSpecificationForRunning, CorrelationID, JobSpecificationForRunning.InstanceID, ServiceBusMessageID);

            ICollection<JobRunResult>? jobRunResults = null;
            try
            {
                var job = this.JobFactory.GetJob(JobSpecificationForRunning);

                ErrorLogger.AddToSystemLog($"Run: {JobSpecificationForRunning.JobName}({JobSpecificationForRunning.Args?.FirstOrDefault()})", LogMetaData.Create(JobSpecificationForRunning.TenantCode));

                // Parallel jobs go through ParallelJobRunner with its default parallelism; a job
                // that is neither kind leaves the results null, which Finish treats as failure.
                if (job is IParallelJob parallelJob)
                {
                    var jobRunner = new ParallelJobRunner(parallelJob, this.ErrorLogger);
                    jobRunResults = jobRunner.Run();
                }
                else if (job is IJob singleJob)
                {
                    var jobResult = singleJob.Run();
                    // A single job's result is wrapped in a one-item collection.
                    jobRunResults = [jobResult];
                }
            }
            finally
            {
                jobRunState.RunState = RunState.NotRunning;
                _ = await JobRunStateRepository.UpsertMatchedOnFriendlyID(jobRunState);
            }
            // Reached only when nothing threw; an exception leaves through the finally block, and
            // no report is finished or logged.
            report.Finish(jobRunResults, jobRunResults?.Count ?? 0);
            if (!report.WasSuccessful)
            {
                // The logged exception carries the report's error message, with the instance ID
                // both as a property and in the log metadata.
                ErrorLogger.AddToErrorLog(new SimpleFriendlyException($"Job '{JobSpecificationForRunning.JobName}' failed.  ERROR: {report.ErrorMessage}", "Please check the job report for more details.", report.ErrorMessage, properties: new Dictionary<string, object> { { "InstanceID", JobSpecificationForRunning.InstanceID } }), LogMetaData.Create(JobSpecificationForRunning.TenantCode, JobSpecificationForRunning.InstanceID));
            }

            return report as TJobRunReturnValue;
        }
    }
}
