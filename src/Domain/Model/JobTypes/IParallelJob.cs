/*
 * Job run once per iterator string, with a correlation ID and before-all and after-all hooks, the
 * latter taking a success flag.
 */
namespace TELTATRO.ETL.Core.Domain.Model.JobTypes;

public interface IParallelJob : IJobBase
{
    Guid CorrelationID { get; }
    JobRunResult Run(string iteratorValue);
    IEnumerable<string> GetIteratorValues();
    void InitializeBeforeAllRuns();
    void FinalizeAfterAllRuns(bool wasSuccessful);
}
