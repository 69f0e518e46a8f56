/*
 * Runs a named ETL pair from configuration as a chain of single jobs. Each job is built from a
 * specification string in the pair and given the parent's running configuration, correlation ID
 * and message ID. With an extract job set, the chain is extract, optional clean-prep, then a load
 * fed with the extract's output file. Without one, the chain is optional clean-prep, then load.
 * Sub-job results are collected in run order into one report, and any failed step throws at once,
 * so later steps do not run.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;

namespace TELTATRO.ETL.Core.JobRunners
{
    public class ETLPairJobRunner<TJobRunReturnValue, TIJob> : JobRunnerBase<TJobRunReturnValue, TIJob>
        where TJobRunReturnValue : JobRunReport
        where TIJob : IJobBase
    {
        public ETLPairJobRunner(
            IETLConfiguration etlConfiguration,
            IErrorLogger errorLogger,
            JobFactory jobFactory,
            IEntityRepository<JobRunState, Guid> jobRunStateRepository,
            JobSpecificationForRunning jobSpecificationForRunning,
            Guid correlationID,
            string serviceBusMessageID)
            : base(
                  etlConfiguration,
                  errorLogger,
                  jobFactory,
                  jobRunStateRepository,
                  jobSpecificationForRunning,
                  correlationID,
                  serviceBusMessageID)
        {
        }

        /// <summary>
        /// Finishes the report with all sub-job results and counts each result as one successful
        /// thread; an extract, clean and load each returning one result report three. The final
        /// cast works only when TJobRunReturnValue is JobRunReport itself; a derived type would
        /// throw InvalidCastException.
        /// </summary>
        public override async Task<TJobRunReturnValue> Run()
        {
            var jobRunReport = new JobRunReport(
                    JobSpecificationForRunning,
                    CorrelationID,
                    JobSpecificationForRunning.InstanceID,
                    ServiceBusMessageID);

            var jobRunResults = new List<JobRunResult>(); 
            
            // The pair is matched by name only; if names repeat, the first configured entry is
            // used.
            var etlJob = (from j in ETLConfiguration.JobETLPairs where j.Name == JobSpecificationForRunning.JobName select j).FirstOrDefault();

            if (etlJob == null)
            {
                throw new KeyNotFoundException($"ETL Job '{JobSpecificationForRunning.JobName}' not found in ETL configuration");
            }

            // Logs the pair name with its first argument in parentheses, scoped to the tenant.
            // With no arguments the parentheses are empty, as in "Run Pair: Name()".
            ErrorLogger.AddToSystemLog($"Run Pair: {JobSpecificationForRunning.JobName}({JobSpecificationForRunning.Args?.FirstOrDefault()})",
                                       LogMetaData.Create(JobSpecificationForRunning.TenantCode));

            // When an extract is set, it runs first and its output file is passed to the load, if
            // any.
            if (!string.IsNullOrEmpty(etlJob.ExtractJob))
            {
                await RunJobWithIntermediateOutputFile(etlJob, jobRunResults);
            }
            else
            {
                await RunCleanLoadJob(etlJob, jobRunResults);
            }

            jobRunReport.Finish(jobRunResults, numberSuccessfulJobThreads: jobRunResults.Count);
            return (TJobRunReturnValue)jobRunReport;
        }

        /// <summary>
        /// The clean and load steps are optional and independent. A clean job without a load job
        /// runs only the clean job. With neither set, the report is finished with zero results.
        /// </summary>
        private async Task RunCleanLoadJob(JobETLPair etlJob, List<JobRunResult> jobRunResults)
        {
            if (!string.IsNullOrWhiteSpace(etlJob.CleanPrepJob))
            {
                var cleanJobSpec = JobSpecificationBuilder.FromJobSpecificationString(etlJob.CleanPrepJob);
                var cleanJobSpecForRunning = JobSpecificationBuilder.AddRunningConfigurationFromParentJobSpecificationForRunning(cleanJobSpec, JobSpecificationForRunning);
                
                var cleanJobRunner = new SingleJobRunner<JobRunReport, IJob>(ETLConfiguration, ErrorLogger, JobFactory, JobRunStateRepository, cleanJobSpecForRunning,CorrelationID, ServiceBusMessageID);

                var cleanJobRunReport = await cleanJobRunner.Run();

                // A null report and an unsuccessful one are treated alike. The inner exception
                // carries the sub-job's error message, or null when no report came back. Results
                // already collected go no further, since Run never reaches Finish.
                if (cleanJobRunReport == null || !cleanJobRunReport.WasSuccessful)
                {
                    throw new Exception("Clean job failed!", new Exception(cleanJobRunReport?.ErrorMessage));
                }
                jobRunResults.AddRange(cleanJobRunReport.JobRunResults);
            }

            if (!string.IsNullOrWhiteSpace(etlJob.LoadJob))
            {
                var loadJobSpec = JobSpecificationBuilder.FromJobSpecificationString(etlJob.LoadJob);
                var loadJobSpecForRunning = JobSpecificationBuilder.AddRunningConfigurationFromParentJobSpecificationForRunning(loadJobSpec, JobSpecificationForRunning);
                var loadJobRunner = new SingleJobRunner<JobRunReport, IJob>(ETLConfiguration, ErrorLogger, JobFactory, JobRunStateRepository, loadJobSpecForRunning, CorrelationID, ServiceBusMessageID);

                var loadJobRunReport = await loadJobRunner.Run();

                if (loadJobRunReport == null || !loadJobRunReport.WasSuccessful)
                {
                    throw new Exception("Load job failed!", new Exception(loadJobRunReport?.ErrorMessage));
                }
                jobRunResults.AddRange(loadJobRunReport.JobRunResults);
            }
        }

        /// <summary>
        /// Expects ExtractJob to be set, as Run ensures. If it were empty, the repeated check here
        /// would leave outputFile null, and the load would then be skipped.
        /// </summary>
        private async Task RunJobWithIntermediateOutputFile(JobETLPair etlJob, List<JobRunResult> jobRunResults)
        {
            JobRunReport extractJobRunReport = null;

            string outputFile = null;
            // Extract
            if (!string.IsNullOrEmpty(etlJob.ExtractJob))
            {
                var extractJobSpec = JobSpecificationBuilder.FromJobSpecificationString(etlJob.ExtractJob);
                var extractJobSpecForRunning = JobSpecificationBuilder.AddRunningConfigurationFromParentJobSpecificationForRunning(extractJobSpec, JobSpecificationForRunning);
                var extractJobRunner = new SingleJobRunner<JobRunReport, IJob>(ETLConfiguration, ErrorLogger, JobFactory, JobRunStateRepository, extractJobSpecForRunning, CorrelationID, ServiceBusMessageID);
                
                extractJobRunReport = await extractJobRunner.Run();

                if (extractJobRunReport == null || !extractJobRunReport.WasSuccessful)
                    throw new Exception("Extract job failed!", new Exception(extractJobRunReport?.ErrorMessage));

                // The extract's file name is taken from the message of its first result. First
                // throws if the extract returned no results, and an empty message is rejected just
                // below.
                outputFile = extractJobRunReport.JobRunResults.First().ResultMessage;

                if (string.IsNullOrEmpty(outputFile))
                    throw new Exception("Output file name from extract not returned");

                jobRunResults.AddRange(extractJobRunReport.JobRunResults);
            }

            // Clean-prep runs only after a successful extract and before the load.
            if (!string.IsNullOrWhiteSpace(etlJob.CleanPrepJob))
            {
                var cleanJobSpec = JobSpecificationBuilder.FromJobSpecificationString(etlJob.CleanPrepJob);
                var cleanJobSpecForRunning = JobSpecificationBuilder.AddRunningConfigurationFromParentJobSpecificationForRunning(cleanJobSpec, JobSpecificationForRunning);
                var cleanJobRunner =
                    new SingleJobRunner<JobRunReport, IJob>(ETLConfiguration, ErrorLogger, JobFactory, JobRunStateRepository, cleanJobSpecForRunning,
                        CorrelationID, ServiceBusMessageID);
                var cleanJobRunReport = await cleanJobRunner.Run();

                if (cleanJobRunReport == null || !cleanJobRunReport.WasSuccessful)
                    throw new Exception("Clean job failed!", new Exception(cleanJobRunReport?.ErrorMessage));

                jobRunResults.AddRange(cleanJobRunReport.JobRunResults);
            }

            if (!string.IsNullOrWhiteSpace(etlJob.LoadJob) && !string.IsNullOrEmpty(outputFile))
            {
                // The output file is appended after a pipe to the load job's specification string
                // before parsing. So a load job "LoadRows" with output "rows.csv" is parsed from
                // "LoadRows|rows.csv".
                var loadJobSpec = JobSpecificationBuilder.FromJobSpecificationString($"{etlJob.LoadJob}|{outputFile}");
                var loadJobSpecForRunning = JobSpecificationBuilder.AddRunningConfigurationFromParentJobSpecificationForRunning(loadJobSpec, JobSpecificationForRunning);
                var loadJobRunner = new SingleJobRunner<JobRunReport, IJob>(ETLConfiguration, ErrorLogger, JobFactory, JobRunStateRepository, loadJobSpecForRunning, CorrelationID, ServiceBusMessageID);
                var loadJobRunReport = await loadJobRunner.Run();

                if (loadJobRunReport == null || !loadJobRunReport.WasSuccessful)
                    throw new Exception("Load job failed!", new Exception(loadJobRunReport?.ErrorMessage));

                jobRunResults.AddRange(loadJobRunReport.JobRunResults);
            }

        }

    }
}
