/*
 * Holds named objects for a job error, starting from an empty dictionary that can be written to.
 */
namespace TELTATRO.ETL.Core.Domain.Model
{
    public class JobErrorObjectBag
    {
        public IDictionary<string, object> Objects { get; set; }

        public JobErrorObjectBag()
        {
            Objects = new Dictionary<string, object>();
        }
    }
}
