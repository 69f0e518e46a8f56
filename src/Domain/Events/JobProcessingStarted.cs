/*
 * Domain event recording that a job run began, tied to the running instance's InstanceID as
 * AggregateID.
 */
using System;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Domain.Events
{
    public class JobProcessingStarted : DomainEvent
    {
        public string TenantCode { get; set; }
        
        public string ProcessingArea { get; set; }

        /// <summary>
        /// Copies the tenant and job name from the running specification, gives the event a new ID,
        /// and stamps Created with local time.
        /// </summary>
        public static JobProcessingStarted CreateFromJobSpecification(JobSpecificationForRunning jobSpecificationForRunning)
        {
            return new JobProcessingStarted
            {
                ID = Guid.NewGuid(),
                AggregateID = jobSpecificationForRunning.InstanceID,

                TenantCode = jobSpecificationForRunning.TenantCode,

                ProcessingArea = jobSpecificationForRunning.JobName,
                Created = DateTime.Now
            };
        }
    }
}
