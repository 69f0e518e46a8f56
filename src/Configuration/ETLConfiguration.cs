using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
using Microsoft.Extensions.Logging;

namespace TELTATRO.ETL.Core.Configuration
{
    /// <summary>
    /// Settings for the ETL host. JobSpecification is keyed by job name and is a
    /// ConcurrentDictionary, so it can be filled and read from several threads.
    /// </summary>
    public class ETLConfiguration : IETLConfiguration
    {
        public bool SendSystemAlerts { get; set; }

        public bool SendUserAlerts { get; set; }

        public string EnvironmentName { get; set; }

        public JobSet[] JobSets { get; set; }

        public JobETLPair[] JobETLPairs { get; set; }

        public ConcurrentDictionary<string, JobSpecification> JobSpecification { get; set; }

        public ETLConfiguration()
        {
            this.JobSpecification = new ConcurrentDictionary<string, JobSpecification>();
        }

        public void Validate()
        {
            // Throws on the first problem found: a blank environment name, a null job map or an
            // empty job map. Call this after populating from assemblies, because an empty map
            // fails.
            if (String.IsNullOrWhiteSpace(EnvironmentName)) throw new Exception("Environment name is not configured");

            if (JobSpecification == null) throw new ArgumentNullException("JobSpecification");

            if (JobSpecification.Count == 0) throw new Exception("There are no job configurations");
        }

        /// <summary>
        /// Uses reflection to scan the assembly loaded and read off all the job types supported to supplement the configuration
        /// </summary>
        public void PopulateJobConfigurationsFrom(Assembly jobsAssembly, ILogger logger)
        {
            // The key is the type's short Name, so job types with the same name in different
            // namespaces share one entry, and the first one found wins.
            Type iJobType = typeof(IJob);
            Type iJobEventSourcedJobType = typeof(IJobEventSourced);
            Type iParallelJobType = typeof(IParallelJob);

            //make sure job configurations we are populating don't already exist
            foreach (Type jobType in jobsAssembly.ExportedTypes.Where(j => iJobType.IsAssignableFrom(j) || iJobEventSourcedJobType.IsAssignableFrom(j) || iParallelJobType.IsAssignableFrom(j)).ToArray())
            {
                // Existing entries, for example ones loaded from configuration, are kept as they
                // are. Only missing names get a default spec holding just JobName.
                if (this.JobSpecification.ContainsKey(jobType.Name))
                    continue;
                
                // If the job configuration does not yet exist, then populate a new record with default options.
                var newJobSpecification = new JobSpecification
                {
                    JobName = jobType.Name,
                };

                // TryAdd can still fail if another thread added the name after the ContainsKey
                // check. That case is logged as a warning and not thrown, and with a null logger
                // it is ignored.
                var wasAdded = this.JobSpecification.TryAdd(jobType.Name, newJobSpecification);
                if (!wasAdded && logger != null)
                {
                    logger.LogWarning($"Job '{jobType.Name}' could not be added to JobSpecifications.  Maybe it was already there.");
                }
            }
        }
        
        /// <summary>
        /// Uses reflection to scan the assembly loaded and read off all the job types supported to supplement the configuration
        /// NOTE:  THIS ONE IS INTENDED ONLY FOR BASIC STUFF INSIDE OF 'CommonAppInfraDotnetLib' --> DO NOTE USE IN JOBS OR ASSEMBLIES THAT MERELY REFERENCE THAT!
        /// </summary>
        public void PopulateJobConfigurationsFrom(Assembly jobsAssembly, IErrorLogger logger)
        {
            // This is the same scan as the ILogger overload. Only the way a failed add is reported
            // differs.
            Type iJobType = typeof(IJob);
            Type iJobEventSourcedJobType = typeof(IJobEventSourced);
            Type iParallelJobType = typeof(IParallelJob);

            //make sure job configurations we are populating don't already exist
            foreach (Type jobType in jobsAssembly.ExportedTypes.Where(j => iJobType.IsAssignableFrom(j) || iJobEventSourcedJobType.IsAssignableFrom(j) || iParallelJobType.IsAssignableFrom(j)).ToArray())
            {
                if (this.JobSpecification.ContainsKey(jobType.Name))
                    continue;
                
                // If the job configuration does not yet exist, then populate a new record with default options.
                var newJobSpecification = new JobSpecification
                {
                    JobName = jobType.Name,
                };

                var wasAdded = this.JobSpecification.TryAdd(jobType.Name, newJobSpecification);
                if (!wasAdded && logger != null)
                {
                    // A failed add is written to the error log as an exception object, and nothing
                    // is thrown.
                    logger.AddToErrorLog(new Exception($"Job '{jobType.Name}' could not be added to JobSpecifications.  Maybe it was already there."), LogMetaData.None);
                }
            }
        }
    }
}
