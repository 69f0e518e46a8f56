/*
 * Runs one parallel-capable job across all of its iterator values at once and reduces the results
 * for each value into one result. The job is initialized once. Each value then runs under a retry
 * policy inside Parallel.For, and results are gathered into a thread-safe bag. Afterwards start,
 * finish, record counts and errors are merged, and the job is finalized with the overall outcome.
 */
using TELTATRO.Common.Logging;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
using Polly;

namespace TELTATRO.ETL.Core.JobRunners
{
    public class ParallelJobRunner
    {
        /// <summary>
        /// Caps how many error events are copied into the merged result; the result message still
        /// counts all of them.
        /// </summary>
        private const int MaxErrorsToReport = 10;
        private readonly IParallelJob _individualJob;
        private readonly IErrorLogger _errorLogger;

        public ParallelJobRunner(IParallelJob individualJob, IErrorLogger errorLogger)
        {
            _individualJob = individualJob;
            _errorLogger = errorLogger;
        }

        public ICollection<JobRunResult> Run(int maxDegreeOfParallelism = 2)
        {
            _errorLogger.AddToSystemLog($"ParallelJobRunner() running {_individualJob.ShortCode}.  maxDegreeOfParallelism={maxDegreeOfParallelism}", LogMetaData.Create("", _individualJob.CorrelationID));

            //  Setup phase
            _individualJob.InitializeBeforeAllRuns();

            // The values are materialized once; null gives a count of 0 and no runs, which leads
            // to the empty success branch.
            var iteratorValues = _individualJob.GetIteratorValues()?.ToArray();
            var count = iteratorValues?.Length ?? 0;
            var options = new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism };
            // One new ID is shared by every iteration and used as the merged result's instance ID;
            // it is separate from the job's own correlation ID.
            var correlationID = Guid.NewGuid();

            var allJobResults = new System.Collections.Concurrent.ConcurrentBag<JobRunResult>();
            _errorLogger.AddToSystemLog($"Running job '{_individualJob.GetType().Name}', correlationID:'{_individualJob.CorrelationID}' for {count} values", LogMetaData.Create("", correlationID));
            if (iteratorValues != null)
            {
                // Runs at most maxDegreeOfParallelism values at a time, two by default.
                Parallel.For(0, count, options, (i) =>
               {
                   var iteratorValue = iteratorValues[i];
                   // Each iteration gets its own Polly context, so the values handed to the retry
                   // policy never mix between threads.
                   var context = new Context();
                   context.Add("API", iteratorValue);
                   context.Add("TenantCode", "");
                   context.Add("CorrelationID", correlationID);
                   context.Add("Logger", _errorLogger);

                   var jobRunResult = Policies.RetryPolicyRunningJob.Execute((context) => _individualJob.Run(iteratorValue), context);

                   jobRunResult.CorrelationID = correlationID;

                   // ConcurrentBag lets the parallel iterations add results without locking.
                   allJobResults.Add(jobRunResult);

                   if (!jobRunResult.WasSuccessful)
                   {
                       _errorLogger.AddToSystemLog($"** ERROR **** ParallelJobRunner.Run() for iteratorValue = '{iteratorValue}'  Last Error Message: {jobRunResult.JobErrorEvents.LastOrDefault()?.Message}", LogMetaData.Create("", correlationID, new string[] { iteratorValue }));
                       _errorLogger.AddToSystemLog(jobRunResult.ToString(), LogMetaData.Create("", correlationID, new string[] { iteratorValue }));
                   }
               });
            }
            var jobRunResultToReturn = new JobRunResult()
            {
                CorrelationID = _individualJob.CorrelationID,
                JobName = _individualJob.GetType().Name,
                JobInstanceID = correlationID
            };

            //  Reduce the collection of JobRunResults (from parallel processing) into one JobRunResult for our report below
            if (!allJobResults.IsEmpty)
            {
                // The merged span runs from the earliest start to the latest finish: starts at
                // 10:00 and 10:01 with finishes at 10:05 and 10:03 give five minutes.
                var first = allJobResults.OrderBy(x => x.StartTime).First();
                var last = allJobResults.OrderByDescending(x => x.FinishTime).First();
                var totalRecords = allJobResults.Sum(x => x.RecordCountReports.Sum(y => y.OutRowCount));
                var jobErrorEvents = allJobResults.SelectMany(x => x.JobErrorEvents).ToList();
                jobRunResultToReturn.StartTime = first.StartTime;
                foreach (var jobErrorEvent in jobErrorEvents.Take(MaxErrorsToReport)) jobRunResultToReturn.JobEvents.Add(jobErrorEvent);
                jobRunResultToReturn.PercentComplete = 100;
                jobRunResultToReturn.TimeElapsedAtFinish = last.FinishTime - first.StartTime;
                // Sorting by success puts false first, so a single failed run fails the whole
                // result; [true, false, true] gives false.
                bool success = allJobResults.OrderBy(x => x.WasSuccessful).FirstOrDefault()?.WasSuccessful??false;
                jobRunResultToReturn.Finish(success, $"Job '{jobRunResultToReturn.JobName}' ran with {jobErrorEvents.Count} errors on {totalRecords} total records", new RecordCountReport(totalRecords));
            }
            else
            {
                // No values ran, which counts as success with zero records.
                jobRunResultToReturn.PercentComplete = 100;
                jobRunResultToReturn.Finish(true, $"Job '{jobRunResultToReturn.JobName}' ran with 0 errors on 0 total records", new RecordCountReport(0));
            }

            _errorLogger.AddToSystemLog(jobRunResultToReturn.ToString(), LogMetaData.Create("", correlationID));

            //  Teardown phase, told whether the runs succeeded
            _individualJob.FinalizeAfterAllRuns(jobRunResultToReturn.WasSuccessful);

            // Always a one-element collection, however many values ran.
            return new[] { jobRunResultToReturn };
        }
    }
}
