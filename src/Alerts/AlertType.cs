/*
 * Alert contract: each concrete alert supplies its text and a flags set of recipient kinds it may
 * reach.
 */
namespace TELTATRO.ETL.Core.Alerts;

[Flags]
public enum AlertRecipient
{
    InternalOnly = 0,
    AnyUserWithEmail = 1 << 0,
    AnyUserWithSMS = 1 << 1
}

public abstract class AlertType
{
    public abstract string AlertText { get; }
    public abstract AlertRecipient AlertRecipient { get; }
}
