/*
 * Domain event carrying a running job's processed and projected record counts, from which
 * PercentComplete is computed on read. The factory ties each event to the running instance through
 * its InstanceID.
 */
using System;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Domain.Events
{
    public class ProgressReported : DomainEvent
    {
        public string TenantCode { get; set; }

        public string ProcessingArea { get; set; }

        public int ProjectedTotalRecordCount { get; set; }

        public int ProcessedRecordCount { get; set; }

        /// <summary>
        /// Computed on each read and never stored. The 100.0 factor forces floating-point division,
        /// so 1 of 3 records gives about 33.33 rather than 0. A projected total of zero returns 0.0
        /// instead of dividing by zero.
        /// </summary>
        public double PercentComplete
        {
            get
            {
                if (ProjectedTotalRecordCount != 0)
                {
                    return 100.0 * ProcessedRecordCount / ProjectedTotalRecordCount;
                }

                return 0.0;
            }
        }

        /// <summary>
        /// The current row count comes before the expected total; swapping the two arguments would
        /// invert the reported percentage.
        /// </summary>
        public static ProgressReported CreateFromJobSpecification(JobSpecificationForRunning jobSpecificationForRunning, int currentRowCount, int expectedTotalRowCount)
        {
            return new ProgressReported
                   {
                       ID = Guid.NewGuid(),
                       AggregateID = jobSpecificationForRunning.InstanceID,

                       TenantCode = jobSpecificationForRunning.TenantCode,

                       Created = DateTime.Now,

                       ProcessingArea = jobSpecificationForRunning.JobName,
                       ProcessedRecordCount = currentRowCount,
                       ProjectedTotalRecordCount = expectedTotalRowCount
                   };
        }
    }
}
