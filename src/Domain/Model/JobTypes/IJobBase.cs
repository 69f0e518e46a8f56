/*
 * Common base for the job interfaces, exposing only a short code string.
 */
namespace TELTATRO.ETL.Core.Domain.Model.JobTypes;

public interface IJobBase
{
    string ShortCode { get; }
}
