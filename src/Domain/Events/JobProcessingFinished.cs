/*
 * Domain event recording that a job run ended, carrying the running specification and its
 * JobRunResult, keyed to the running instance through AggregateID.
 */
using System;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Domain.Events
{
    public class JobProcessingFinished : DomainEvent
    {
        public JobSpecification JobSpecification { get; set; }

        public string ProcessingArea { get; set; }
        
        public JobRunResult JobRunResult { get; set; }

        /// <summary>
        /// The running specification object itself is stored as JobSpecification, ProcessingArea
        /// repeats its JobName, and Created uses local time, not UTC.
        /// </summary>
        public static JobProcessingFinished CreateFromJobSpecificationAndRunResult(JobSpecificationForRunning jobSpecificationForRunning, JobRunResult jobRunResult)
        {
            return new JobProcessingFinished
                   {
                       ID = Guid.NewGuid(),
                       AggregateID = jobSpecificationForRunning.InstanceID,
                       JobSpecification = jobSpecificationForRunning,
                       Created = DateTime.Now,
                       ProcessingArea = jobSpecificationForRunning.JobName,
                       JobRunResult = jobRunResult
                   };
        }
    }
}
