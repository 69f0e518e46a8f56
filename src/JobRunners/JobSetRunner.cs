/*
 * Runs a named set of jobs from the ETL configuration one after another and merges their results
 * into one report. Each entry in the set becomes a child specification that inherits the parent's
 * running settings. That specification goes to a runner from the factory, and the child's results
 * are logged and gathered. The parent report is then finished over all of them.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
using Polly;

namespace TELTATRO.ETL.Core.JobRunners
{
    public class JobSetRunner<TJobRunReturnValue, TIJob> : JobRunnerBase<TJobRunReturnValue, TIJob> where TJobRunReturnValue : JobRunReport where TIJob : IJobBase
    {

        private readonly ICRUDConfiguration _crudConfiguration;
        private readonly JobRunnerFactory<JobRunReport, TIJob> _jobRunnerFactory;

        public JobSetRunner(IETLConfiguration etlConfiguration, ICRUDConfiguration crudConfiguration, IErrorLogger errorLogger, JobFactory jobFactory, IEntityRepository<JobRunState, Guid> jobRunStateRepository, JobSpecificationForRunning jobSpecificationForRunning, Guid correlationID, string serviceBusMessageID, Context context) : base(etlConfiguration, errorLogger, jobFactory, jobRunStateRepository, jobSpecificationForRunning, correlationID, serviceBusMessageID)
        {
            _crudConfiguration = crudConfiguration;
            // Child runners come from this factory, which is built with the same configuration,
            // logger, state repository and Polly context as this runner.
            _jobRunnerFactory = new JobRunnerFactory<JobRunReport, TIJob>(etlConfiguration, crudConfiguration, errorLogger, jobRunStateRepository, jobFactory, context);
        }

        public override async Task<TJobRunReturnValue> Run()
        {
            var jobRunReport = new JobRunReport(JobSpecificationForRunning, CorrelationID, JobSpecificationForRunning.InstanceID, ServiceBusMessageID);
            var jobRunResults = new List<JobRunResult>();

            // The set is found by exact name; SingleOrDefault throws if two sets share that name.
            var jobSet = ETLConfiguration.JobSets.SingleOrDefault(j => j.Name == JobSpecificationForRunning.JobName);
            if (jobSet == null)
            {
                throw new KeyNotFoundException($"Job set '{JobSpecificationForRunning.JobName}' not found in ETL configuration");
            }

            // A set with no jobs yields an error report that is never finished, so it reads as
            // failed.
            if (jobSet.Jobs == null || !jobSet.Jobs.Any())
            {
                return new JobRunReport(JobSpecificationForRunning, CorrelationID, JobSpecificationForRunning.InstanceID, ServiceBusMessageID, $"No jobs in job set '{JobSpecificationForRunning.JobName}'. Please check the jobs configuration.") as TJobRunReturnValue;
            }

            ErrorLogger.AddToSystemLog($"Run Set: {JobSpecificationForRunning.JobName}({JobSpecificationForRunning.Args?.FirstOrDefault()})", LogMetaData.Create(JobSpecificationForRunning.TenantCode));

            foreach (string jobItem in jobSet.Jobs)
            {
                // Each job string becomes its own specification, which then takes the parent's
                // running settings and the CRUD service configuration.
                var childJobSpecificationForRunning = JobSpecificationBuilder.FromJobSpecificationString(jobItem)
                    .AddRunningConfigurationFromParentJobSpecificationForRunning(JobSpecificationForRunning)
                    .AddCRUDServiceConfiguration(_crudConfiguration);
                childJobSpecificationForRunning.TenantCode = JobSpecificationForRunning.TenantCode;
                // Every child runs with the tenant code copied from the parent and with deletion
                // before insert switched on.
                childJobSpecificationForRunning.DeleteRecordsFirstBeforeInsert = true;
                var childJobRunner = _jobRunnerFactory.GetJobRunner(childJobSpecificationForRunning, CorrelationID, ServiceBusMessageID);
                // Each child is awaited in turn, so children run strictly in order, and a thrown
                // exception stops the ones after it.
                var result = await childJobRunner.Run();
                ErrorLogger.AddToSystemLog(result.ToString(), LogMetaData.Create(JobSpecificationForRunning.TenantCode));
                jobRunResults.AddRange(result.JobRunResults);
            }

            // The thread count passed is the number of gathered results; three children that
            // return one result each give 3.
            jobRunReport.Finish(jobRunResults, jobRunResults.Count);

            ErrorLogger.AddToSystemLog(jobRunReport.ToString(), LogMetaData.Create(JobSpecificationForRunning.TenantCode));

            return jobRunReport as TJobRunReturnValue;
        }

    }
}
