using TELTATRO.ETL.Core.Notification;

namespace TELTATRO.ETL.Core.Configuration
{
    /// <summary>
    /// This can be a series of steps of jobs or a set of zip files that are then extracted into subfolders with those same names
    /// </summary>
    public partial class JobSet
    {
        public string Name { get; set; }

        public SendNotificationsTo SendNotificationsTo { get; set; }
        public string NotificationMessage { get; set; }

        /// <summary>
        /// Job names in the set. SendNotificationsTo and NotificationMessage say who is notified
        /// and what they are told.
        /// </summary>
        public string[] Jobs { get; set; }
    }
}
