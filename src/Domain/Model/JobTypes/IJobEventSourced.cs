/*
 * Job variant whose Run returns a sequence of domain events instead of a result.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.ETL.Core.Domain.Model.JobTypes;

public interface IJobEventSourced : IJobBase
{
    IEnumerable<DomainEvent> Run();
}
