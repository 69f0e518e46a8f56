using System.Collections.Concurrent;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Configuration;

/// <summary>
/// A group of job names with their specifications keyed by string.
/// </summary>
public class JobSet
{
    public string[] Jobs { get; set; }
    public ConcurrentDictionary<string, JobSpecification> JobSpecifications { get; set; }
}
