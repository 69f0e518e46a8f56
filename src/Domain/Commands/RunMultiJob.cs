using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Domain.Commands
{
    /// <summary>
    /// Command to run a job against a catalog, naming the iterative column and the data list that
    /// supplies its values.
    /// </summary>
    public class RunMultiJob
    {
        public JobSpecification JobSpecification { get; set; }

        /// <summary>
        /// The 'CatalogName' may specify a 'file system', a SQL Database
        /// or possibly other types, in the future.
        /// </summary>
        public string CatalogName { get; set; }

        /// <summary>
        /// e.g.  'ImportBatchDateTime' - esentially, The name of the column this process is running against.  
        /// It might be generated at runtime (like with AccountsReceivable).  
        /// Or it might be static and predetermined (like with Utilities job that run each day anyway),
        /// This depends on the job, but it's worth having a place to specify it in case it's needed.  
        /// </summary>
        public string IterativeVariableColumnName { get; set; }

        /// <summary>
        /// e.g. 'IteratorDates1to366_2018' - Basically, the name of the 'datalist' comes in here.
        /// </summary>
        public string IterativeVariableDataListName { get; set; }
    }
}
