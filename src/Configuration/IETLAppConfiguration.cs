/*
 * App-level settings: the state database connection string and an optional event logger type name.
 */
namespace TELTATRO.ETL.Core.Configuration;

public interface IETLAppConfiguration
{
    string StateDatabaseConnectionString { get; set; }
    string? EventLoggerType { get; set; }
}
