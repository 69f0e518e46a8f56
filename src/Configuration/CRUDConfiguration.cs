/*
 * Settings record holding two base URL strings, QueryServiceBaseURL and WriteServiceBaseURL, with
 * no defaults or checks.
 */
namespace TELTATRO.ETL.Core.Configuration
{
    public class CRUDConfiguration : ICRUDConfiguration
    {
        public string QueryServiceBaseURL { get; set; }

        public string WriteServiceBaseURL { get; set; }
    }
}
