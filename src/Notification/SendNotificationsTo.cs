/*
 * Notification audience: none, tenant or user, with explicit values 0, 1 and 2.
 */
namespace TELTATRO.ETL.Core.Notification;

public enum SendNotificationsTo
{
    None = 0,
    Tenant = 1,
    User = 2
}
