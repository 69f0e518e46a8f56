using System;

namespace TELTATRO.ETL.Core.Domain.Model
{
    /// <summary>
    /// An error tied to one data row. It counts as a job error because it derives from
    /// JobErrorEvent.
    /// </summary>
    public class RowLevelErrorEvent : JobErrorEvent
    {
        /// <summary>
        /// Row number within the data file or stream being referenced AFTER the header.  
        /// Basically, this is the PHYSICAL line count of records, excluding the header.
        /// </summary>
        public int RowNumber { get; set; }

        public RowLevelErrorEvent(Guid id,
                DateTime dateCreated,
                string jobName = null,
                string message = null,
                int rowNumber = -1,
                string fileName = null)
            : base(id, dateCreated, jobName, message, fileName)
        {
            // The default of -1 means no row number was given.
            this.RowNumber = rowNumber;
        }
    }
}
