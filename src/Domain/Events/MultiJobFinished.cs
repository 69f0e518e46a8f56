using System;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Domain.Events
{
    /// <summary>
    /// This one doesn't need to be published via DomainEvent and Event Sourcing as it is not part of an aggregate root.
    /// </summary>
    public class MultiJobFinished
    {
        /// <summary>
        /// Groups the results of the jobs that ran under one correlation ID.
        /// </summary>
        public Guid CorrelationID { get; set; }

        public JobRunResult[] JobRunResults { get; set; }
    }
}
