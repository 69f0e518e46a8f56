/*
 * Settings record pairing a Name with three strings, ExtractJob, CleanPrepJob and LoadJob, which
 * nothing here reads or validates.
 */
namespace TELTATRO.ETL.Core.Configuration
{
    public partial class JobETLPair
    {
        public string Name { get; set; }
        
        public string ExtractJob { get; set; }
        
        public string CleanPrepJob { get; set; }
        
        public string LoadJob { get; set; }
    }
}
