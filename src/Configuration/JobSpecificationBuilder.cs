/*
 * Builds JobSpecification objects from text and upgrades them into JobSpecificationForRunning. A
 * string without "|" is only a job name; with pipes, the first segment is the name and the rest
 * are args. The running-configuration methods always create a new JobSpecificationForRunning
 * through its copy constructor, then fill in instance ID, data stores and, for child jobs, values
 * inherited from the parent. AddCRUDServiceConfiguration mutates and returns the same instance, so
 * it is chained after one of the others.
 */
using TELTATRO.Common.Tenancy;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Configuration;

public static class JobSpecificationBuilder
{
    #region "From String"

    /// <summary>
    /// Example: "Nightly|a|b" gives JobName "Nightly" and Args ["a","b"], while "Nightly" sets only
    /// JobName. A null input throws from Contains.
    /// </summary>
    public static JobSpecification FromJobSpecificationString(string jobSpecificationString) =>
        !jobSpecificationString.Contains("|") ?
            new JobSpecification() { JobName = jobSpecificationString } :
        FromPipedJobArgsString(jobSpecificationString);

    private static JobSpecification FromPipedJobArgsString(string jobSpecificationString)
    {
        // Split keeps empty segments: "Job|" gives Args [""] and "Job||x" gives ["", "x"]. An
        // empty first arg later makes a child job take its parent's args.
        var jobSpecificationParts = jobSpecificationString.Split('|');
        var jobName = jobSpecificationParts[0];
        var args = jobSpecificationParts.Skip(1).ToArray();

        return new JobSpecification() { JobName = jobName, Args = args };
    }

    #endregion

    #region "Running Configuration Methods"

    /// <summary>
    /// DataStoreConfiguration2 is always created even when connectionString2 is null, so
    /// ConnectionString2 then returns null instead of the configuration object being missing.
    /// </summary>
    public static JobSpecificationForRunning AddRunningConfigurationFromParts(this JobSpecification jobSpecification,
        Guid instanceID, string connectionString1, string? connectionString2 = null) =>
        new(jobSpecification)
        {
            InstanceID = instanceID,
            DataStoreConfiguration1 = new DataStoreConfiguration() { ConnectionString = connectionString1 },
            DataStoreConfiguration2 = new DataStoreConfiguration() { ConnectionString = connectionString2 }
        };

    /// <summary>
    /// The child always takes instance ID, both data store configurations and
    /// DeleteRecordsFirstBeforeInsert from the parent. Names fall back to the child's own only when
    /// the parent's are null. Args example: child "Job" or "Job|" takes the parent's args, while
    /// child "Job|x" keeps ["x"].
    /// </summary>
    public static JobSpecificationForRunning AddRunningConfigurationFromParentJobSpecificationForRunning(
        this JobSpecification jobSpecification, JobSpecificationForRunning parentJobSpecificationForRunning) =>
        new(jobSpecification)
        {
            InstanceID = parentJobSpecificationForRunning.InstanceID,

            // If a value is defined in the options for running, then we will use it otherwise we
            // keep with the JobSpecification
            TenantCode = parentJobSpecificationForRunning.TenantCode ?? jobSpecification.TenantCode,
            DataStoreName = parentJobSpecificationForRunning.DataStoreName ?? jobSpecification.DataStoreName,
            SecondaryDataStoreName = parentJobSpecificationForRunning.SecondaryDataStoreName
                ?? jobSpecification.SecondaryDataStoreName,

            DeleteRecordsFirstBeforeInsert = parentJobSpecificationForRunning.DeleteRecordsFirstBeforeInsert,

            DataStoreConfiguration1 = parentJobSpecificationForRunning.DataStoreConfiguration1,
            DataStoreConfiguration2 = parentJobSpecificationForRunning.DataStoreConfiguration2,

            // If the config is only allows pass tenancy and job name, then we will pass the runtime args
            // from the parent, otherwise, we will pass the config args for this job.
            Args = jobSpecification.Args is null || jobSpecification.Args.Length == 0 || string.IsNullOrEmpty(jobSpecification.Args[0])
                ? parentJobSpecificationForRunning.Args
                : jobSpecification.Args
        };

    /// <summary>
    /// No copy is made: the argument itself is changed and returned for fluent chaining.
    /// </summary>
    public static JobSpecificationForRunning AddCRUDServiceConfiguration(
        this JobSpecificationForRunning jobSpecificationForRunning, ICRUDConfiguration crudConfiguration)
    {
        jobSpecificationForRunning.CRUDConfiguration = crudConfiguration;
        return jobSpecificationForRunning;
    }

    #endregion
}
