/*
 * Job event for an error that also names the file involved; every field except the ID and the
 * creation time may be null.
 */
namespace TELTATRO.ETL.Core.Domain.Model
{
    public class JobErrorEvent : JobEvent
    {
        public string? FileName { get; set; }

        public JobErrorEvent(Guid id, DateTime dateCreated, string? jobName = null, string? message = null, string? fileName = null) : base(id, dateCreated, jobName, message)
        {
            FileName = fileName;
        }
    }
}
