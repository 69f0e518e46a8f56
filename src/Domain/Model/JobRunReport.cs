/*
 * Tracks one job run from start to finish and turns its results into alerts. A live report is
 * created when a run begins and times itself with a stopwatch. Finish closes it, storing the
 * results and filling in a fallback error message. WasSuccessful, ToString and SendAllAlerts all
 * read the results stored by Finish, so what they return depends on Finish having run.
 */
using TELTATRO.ETL.Core.Alerts;
using TELTATRO.IdentityClient.Basic.Queries;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Common.Logging;
using System.Diagnostics;

namespace TELTATRO.ETL.Core.Domain.Model
{
    public class JobRunReport
    {
        /// <summary>
        /// Only the first constructor starts this stopwatch; Finish stops it to measure the run.
        /// </summary>
        private readonly Stopwatch _stopwatch;

        public Guid JobInstanceID { get; }
        public Guid CorrelationID { get; }
        public JobSpecification JobSpecification { get; }
        public string? ServiceBusMessageID { get; }
        public DateTime StartTime { get; }
        public TimeSpan TimeElapsedAtFinish { get; private set; }
        public double PercentComplete { get; set; }
        public ICollection<JobRunResult> JobRunResults { get; set; }
        public string? ErrorMessage { get; set; }
        public ICollection<string> Tags { get; }
        public int NumberSuccessfulJobThreads { get; private set; }

        /// <summary>
        /// Starts a live report: the start time is taken as UTC now, and timing begins at once.
        /// </summary>
        public JobRunReport(JobSpecification jobSpecification, Guid correlationID, Guid jobInstanceID, string? serviceBusMessageID, ICollection<string>? tags = null)
        {
            JobSpecification = jobSpecification;
            JobInstanceID = jobInstanceID;
            CorrelationID = correlationID;
            ServiceBusMessageID = serviceBusMessageID;
            StartTime = DateTime.UtcNow;
            Tags = tags ?? new List<string>();
            _stopwatch = new Stopwatch();
            _stopwatch.Start();

            PercentComplete = 0;
        }

        /// <summary>
        /// Builds a report that already carries an error, as in the empty job set case; its results
        /// stay null until set, so WasSuccessful is false.
        /// </summary>
        public JobRunReport(JobSpecification jobSpecification, Guid correlationID, Guid jobInstanceID, string? serviceBusMessageID, string? errorMessage, ICollection<string>? tags = null)
        {
            JobSpecification = jobSpecification;
            JobInstanceID = jobInstanceID;
            CorrelationID = correlationID;
            ServiceBusMessageID = serviceBusMessageID;
            ErrorMessage = errorMessage;
            StartTime = DateTime.UtcNow;
            Tags = tags ?? new List<string>();

            PercentComplete = 0;
        }

        /// <summary>
        /// Rebuilds a report from stored timing values instead of measuring them, and leaves the
        /// results and the error message unset.
        /// </summary>
        public JobRunReport(JobSpecification jobSpecification, Guid correlationID, Guid jobInstanceID, string? serviceBusMessageID, DateTime startTime, TimeSpan timeElapsedAtFinish, ICollection<string> tags)
        {
            JobSpecification = jobSpecification;
            CorrelationID = correlationID;
            JobInstanceID = jobInstanceID;
            ServiceBusMessageID = serviceBusMessageID;
            StartTime = startTime;
            TimeElapsedAtFinish = timeElapsedAtFinish;
            Tags = tags;
        }


        /// <summary>
        /// Closes the run: it records the elapsed time, stores the results, marks the report 100
        /// percent complete and keeps the successful-thread count the caller gives.
        /// </summary>
        public void Finish(ICollection<JobRunResult>? allJobRunResults, int numberSuccessfulJobThreads)
        {
            _stopwatch.Stop();
            TimeElapsedAtFinish = _stopwatch.Elapsed;
            JobRunResults = allJobRunResults;
            PercentComplete = 100;
            NumberSuccessfulJobThreads = numberSuccessfulJobThreads;
            // An error set earlier is kept; otherwise the message of the first failed result is
            // used, so results [ok, failed 'timeout'] give 'timeout'. With null results the
            // message stays null.
            if (!WasSuccessful && string.IsNullOrEmpty(ErrorMessage))
            {
                ErrorMessage = JobRunResults?.FirstOrDefault(x => !x.WasSuccessful)?.ResultMessage;
            }
        }

        /// <summary>
        /// Null results mean failure, but an empty collection counts as success, because All is
        /// true when there are no items.
        /// </summary>
        public bool WasSuccessful
        {
            get
            {
                if (JobRunResults == null)
                {
                    return false;
                }
                return JobRunResults.All(j => j.WasSuccessful);
            }
        }

        /// <summary>
        /// Collects every alert event from all results into one batch, then sends system content
        /// and user content separately. Each is sent only when its switch is on and its content is
        /// not empty. The batch and the sender get the specification passed in here, not the stored
        /// one.
        /// </summary>
        public async Task SendAllAlerts(JobSpecification jobSpecification, IServiceBusPublisherFactory<Saga> sagaPublisherFactory, IB3CRUDService b3CRUDService, IIdentityServiceQueries identityServiceQueries, IErrorLogger errorLogger, bool sendUserAlerts, bool sendSystemAlerts)
        {
            AlertBatch alertBatch = new AlertBatch(jobSpecification);

            foreach (var jobResult in JobRunResults)
            {
                foreach (var jobAlertEvent in jobResult.JobEvents.OfType<JobAlertEvent>())
                {
                    alertBatch.AddToAlerts(jobAlertEvent.AlertType);
                    Console.WriteLine($"Alert: {jobAlertEvent.Message}");
                }
            }

            AlertSender sender = new(sagaPublisherFactory, b3CRUDService, identityServiceQueries, errorLogger);
            if (sendSystemAlerts)
            {
                var internalOnlyContent = alertBatch.PrepareContentFor(AlertRecipient.InternalOnly);
                if (!string.IsNullOrEmpty(internalOnlyContent))
                {
                    await sender.SendAlertsToOnlyInternalSystem(jobSpecification, internalOnlyContent);
                }
            }
            if (sendUserAlerts)
            {
                var externalContent = alertBatch.PrepareContentFor(AlertRecipient.AnyUserWithEmail);
                if (!string.IsNullOrEmpty(externalContent))
                {
                    await sender.SendAlertsForUsersInTenant(jobSpecification, externalContent);
                }
            }
        }

        /// <summary>
        /// Gives a one-line summary for logs: a failure shows the error message, a success shows
        /// the thread and result counts, and elapsed time uses the general short format.
        /// </summary>
        public override string ToString()
        {
            var jobName = this.JobSpecification.JobName ?? "UNKNOWN Job Name";
            if (!WasSuccessful)
            {
                return $"FAILED Report Finished '{jobName}' in {TimeElapsedAtFinish:g}, ID={CorrelationID}.  ERROR={ErrorMessage}";
            }
            else
            {
                return $"SUCCESS Report Finished '{jobName}' in {TimeElapsedAtFinish:g}, ID={CorrelationID}. Threads={NumberSuccessfulJobThreads}. JobRunResults.Count={JobRunResults.Count}";
            }
        }

    }
}
