/*
 * Base record for events raised during a job run, holding the job name, a message and the creation
 * time; subclasses add alert or error detail.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.ETL.Core.Domain.Model
{
    public class JobEvent : EntityBase
    {
        public string? JobName { get; set; }

        public string? Message { get; set; }

        public DateTime DateCreated { get; set; }

        public JobEvent(Guid id, DateTime dateCreated, string? jobName = null, string? message = null) : base(id, false)
        {
            JobName = jobName;
            Message = message;
            DateCreated = dateCreated;
        }
    }
}
