/*
 * Job event that carries an alert: the alert's text becomes the event message, and the alert type
 * is kept for batching.
 */
using TELTATRO.ETL.Core.Alerts;

namespace TELTATRO.ETL.Core.Domain.Model
{
    public class JobAlertEvent : JobEvent
    {
        public readonly AlertType AlertType;

        public JobAlertEvent(Guid id, DateTime dateCreated, string? jobName, AlertType alertType) : base(id, dateCreated, jobName, alertType.AlertText)
        {
            AlertType = alertType;
        }
    }
}
