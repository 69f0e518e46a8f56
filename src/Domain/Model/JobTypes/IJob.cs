/*
 * Job with one synchronous Run that returns a JobRunResult.
 */
namespace TELTATRO.ETL.Core.Domain.Model.JobTypes;

public interface IJob : IJobBase
{
    JobRunResult Run();
}
