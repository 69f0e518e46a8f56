/*
 * Base URLs for the separate CRUD query and write services.
 */
namespace TELTATRO.ETL.Core.Configuration;

public interface ICRUDConfiguration
{
    string QueryServiceBaseURL { get; set; }
    string WriteServiceBaseURL { get; set; }
}
