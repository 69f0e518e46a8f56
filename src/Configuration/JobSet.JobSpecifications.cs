/*
 * Partial JobSet carrying its job specifications in a concurrent dictionary keyed by string.
 */
using System.Collections.Concurrent;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Configuration;

public partial class JobSet
{
    public ConcurrentDictionary<string, JobSpecification> JobSpecifications { get; set; }
}
