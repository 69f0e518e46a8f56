/*
 * Extends JobSpecification with what one run needs: two data store configurations, an instance ID,
 * a delete-before-insert flag and an optional CRUD configuration. The connection-string shortcuts
 * are excluded from JSON, so only the configuration objects are serialized. Clone is a shallow
 * memberwise copy that shares the configuration objects, CRUD configuration and Args array with
 * the original.
 */
using TELTATRO.Common.Tenancy;
using TELTATRO.ETL.Core.Domain.Model;
using Newtonsoft.Json;

namespace TELTATRO.ETL.Core.Configuration;

public class JobSpecificationForRunning : JobSpecification
{
    public DataStoreConfiguration DataStoreConfiguration1 { get; set; }
    public DataStoreConfiguration DataStoreConfiguration2 { get; set; }
    public Guid InstanceID { get; set; }
    public bool DeleteRecordsFirstBeforeInsert { get; set; }
    public ICRUDConfiguration? CRUDConfiguration { get; set; }

    [JsonIgnore]
    public string ConnectionString1 => DataStoreConfiguration1.ConnectionString;

    [JsonIgnore]
    public string? ConnectionString2 => DataStoreConfiguration2?.ConnectionString;

    public JobSpecificationForRunning(string jobName)
    {
        JobName = jobName;
    }

    /// <summary>
    /// Copies only the five base fields, with the Args array shared by reference. Run-specific
    /// properties stay at their defaults for the caller to set.
    /// </summary>
    public JobSpecificationForRunning(JobSpecification fromJobSpecification)
    {
        JobName = fromJobSpecification.JobName;
        TenantCode = fromJobSpecification.TenantCode;
        DataStoreName = fromJobSpecification.DataStoreName;
        SecondaryDataStoreName = fromJobSpecification.SecondaryDataStoreName;
        Args = fromJobSpecification.Args;
    }

    public JobSpecificationForRunning(string jobName, DataStoreConfiguration dataStoreConfiguration1,
        DataStoreConfiguration dataStoreConfiguration2, Guid jobInstanceID, string[] jobArgs)
    {
        DataStoreConfiguration1 = dataStoreConfiguration1;
        DataStoreConfiguration2 = dataStoreConfiguration2;
        InstanceID = jobInstanceID;
        JobName = jobName;
        Args = jobArgs;
    }

    public JobSpecificationForRunning Clone() => (JobSpecificationForRunning)MemberwiseClone();
}
