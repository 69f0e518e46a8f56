using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TELTATRO.ETL.Core.Alerts;
using Newtonsoft.Json;

namespace TELTATRO.ETL.Core.Domain.Model
{
    /// <summary>
    /// Collects the outcome of one job run: events, errors, record counts and the final success
    /// flag. All event kinds share the MaxAllowedJobEvents cap, and events past the cap are dropped
    /// without notice.
    /// </summary>
    public class JobRunResult
    {
        //==================================================
        // Introductory/IDs
        //==================================================
        public Guid JobInstanceID { get; set; }
        public Guid CorrelationID { get; set; }
        public string JobName { get; set; }

        //==================================================
        // Execution results
        //==================================================

        public TimeSpan TimeElapsedAtFinish { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime FinishTime { get; set; }

        public string ResultMessage { get; set; }
        public bool WasSuccessful { get; set; }
        public double PercentComplete { get; set; }
        public ConcurrentBag<RecordCountReport> RecordCountReports { get; set; }

        // This value must be 'public' such that Newtonsoft.Json serializes it.
        public int MaxAllowedJobEvents { get; set; }

        // This value must be 'public' such that Cosmos DB serializes it.
        public ConcurrentBag<JobEvent> JobEvents { get; set; }

        [JsonIgnore]
        public List<JobErrorEvent> JobErrorEvents => JobEvents?.Where(x => x is JobErrorEvent).Cast<JobErrorEvent>().ToList() ?? [];

        
        /// <summary>
        /// jobSpecification must not be null. CorrelationID is left empty and must be set by the
        /// caller. StartTime is UTC to match the UTC FinishTime that Finish subtracts from it.
        /// </summary>
        public JobRunResult(Guid jobInstanceID, JobSpecification jobSpecification, int maxAllowedJobEvents = 40)
        {
            JobInstanceID = jobInstanceID;
            JobName = jobSpecification.JobName;
            RecordCountReports = new ConcurrentBag<RecordCountReport>();
            JobEvents = new ConcurrentBag<JobEvent>();
            MaxAllowedJobEvents = maxAllowedJobEvents;
            StartTime = DateTime.UtcNow;
            
        }

        public JobRunResult()
        {
            // This parameterless constructor is for the serializer, techincally.  
            // The 'MaxAllowedJobEvents' value must be populated outside this context for now.
            this.MaxAllowedJobEvents = 40;
            
            RecordCountReports = new ConcurrentBag<RecordCountReport>();
            JobEvents = new ConcurrentBag<JobEvent>();
        }

        public void AddJobEvent(string eventMessage)
        {
            // The count is checked before adding. With the default of 40, the 41st event of any
            // kind is dropped.
            if (JobEvents.Count < MaxAllowedJobEvents)
            {
                JobEvents.Add(new JobEvent(System.Guid.NewGuid(), DateTime.Now, JobName, eventMessage));
            }
        }

        public void AddJobAlert(AlertType alertType)
        {
            if (JobEvents.Count < MaxAllowedJobEvents)
            {
                JobEvents.Add(new JobAlertEvent(System.Guid.NewGuid(), DateTime.Now, JobName, alertType));
            }
        }

        public void AddJobErrorEvent(string errorMessage, string fileName = null)
        {
            if (JobEvents.Count < MaxAllowedJobEvents)
            {
                // An error dropped by the cap leaves no JobErrorEvent behind, so it does not count
                // against success in Finish.
                JobEvents.Add(new JobErrorEvent(System.Guid.NewGuid(), DateTime.Now, JobName, errorMessage, fileName));
            }

            WasSuccessful &= ComputeWasSuccessful();
        }

        public void AddRowLevelErrorEvent(string errorMessage, int rowNumber = -1, string fileName = null)
        {
            if (JobEvents.Count < MaxAllowedJobEvents)
            {
                JobEvents.Add(new RowLevelErrorEvent(System.Guid.NewGuid(), DateTime.Now, JobName, errorMessage, rowNumber, fileName));
            }

            WasSuccessful &= ComputeWasSuccessful();
        }

        public void AddRecordCountReport(RecordCountReport recordCountReport)
        {
            this.RecordCountReports.Add(recordCountReport);
        }

        /// <summary>
        /// FinishTime is set only on the first call, so a repeated Finish keeps the original finish
        /// time and still recomputes elapsed time, success and message. ResultMessage is
        /// overwritten on every call and becomes null when neither a message nor a report is
        /// passed.
        /// </summary>
        public void Finish(bool? wasSuccessfulOverride = null, string resultMessage = null, RecordCountReport recordCountReport = null)
        {
            if (FinishTime == default)
            {
                this.FinishTime = DateTime.UtcNow;
            }

            this.TimeElapsedAtFinish = this.FinishTime.Subtract(this.StartTime);

            // An explicit override wins. Otherwise the run fails if any JobErrorEvent exists or
            // the current ResultMessage contains "error" in any case. This check runs before
            // ResultMessage is replaced below, so it judges the earlier message.
            this.WasSuccessful = wasSuccessfulOverride ?? this.ComputeWasSuccessful();

            // 'recordCountReport' is optional convenience param that can be handed in such that it will be added to the collection, if not null
            if (recordCountReport != null)
            {
                this.RecordCountReports.Add(recordCountReport);
            }

            // 'resultMessage' will effectively be overwritten with the last RecordCountReport ToString, if one was handed in and we don't have a reason message already
            //     Because the 'resultMessage' is intended to be fairly simple string, the last RecordCount Report CAN get the teh value of the ResultMessage...
            //     BUT if we need the detailed RecordCountReports, we have them all there in the actual collection and the user can enumerate through them to get full details.
            if ((resultMessage == null) && (recordCountReport != null))
            {
                this.ResultMessage = recordCountReport.ToString();
            }
            else
            {
                this.ResultMessage = resultMessage;
            }

            // Finally, if is NOT successful, and we got the resultMessage in, then, also generate an actual 'JobErrorEvent' to capture it
            if (!this.WasSuccessful && !string.IsNullOrEmpty(resultMessage))
            {
                // The match runs in both directions so a message already recorded is not added
                // twice. For example, "Timeout" and "Timeout reading file" count as the same
                // error.
                if (!this.JobErrorEvents.Exists(
                        jee =>
                            !string.IsNullOrEmpty(jee.Message) &&
                            (jee.Message.Contains(resultMessage) || resultMessage.Contains(jee.Message))))
                {
                    this.AddJobErrorEvent(resultMessage);
                }
            }
        }

        public override string ToString()
        {
            var jobName = this.JobName ?? "UNKNOWN Job Name";
            if (!this.WasSuccessful)
            {
                return $"FAILED RunResult Finished '{jobName}' in {TimeElapsedAtFinish:g}, ID={CorrelationID}.  ERROR={ResultMessage}";
            }
            
            return $"SUCCESS RunResult Finished '{jobName}' in {TimeElapsedAtFinish:g}, ID={CorrelationID}.  RESULT={ResultMessage}";
        }

        bool ComputeWasSuccessful() =>
            !this.JobEvents.Any(x => x is JobErrorEvent)
            && !(this.ResultMessage?.ToLower().Contains("error") ?? false);
    }
}
