namespace TELTATRO.ETL.Core.Domain.Model
{
    /// <summary>
    ///  It is the basic definition of what an ETL Job does
    /// </summary>
    public class JobSpecification
    {
        /// <summary>
        /// This is the key used in ETLConfiguration.JobSpecification. When a spec is created by the
        /// reflection scan, the job's type name is used.
        /// </summary>
        public string JobName { get; set; }

        public string TenantCode { get; set; }

        public string DataStoreName { get; set; }

        public string SecondaryDataStoreName { get; set; }

        public string[] Args { get; set; }

        public JobSpecification()
        {
        }
    }
}
