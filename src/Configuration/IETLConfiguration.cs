/*
 * ETL runtime settings: alert switches, environment name, job sets, extract/load pairs and a
 * concurrent, string-keyed map of job specifications, checked by Validate.
 */
using System.Collections.Concurrent;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Configuration;

public interface IETLConfiguration
{
    public bool SendSystemAlerts { get; set; }
    public bool SendUserAlerts { get; set; }
    string EnvironmentName { get; set; }
    JobSet[] JobSets { get; set; }
    JobETLPair[] JobETLPairs { get; set; }
    ConcurrentDictionary<string, JobSpecification> JobSpecification { get; set; }

    void Validate();
}
