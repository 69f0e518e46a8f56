/*
 * Collects the distinct alerts raised for one job in a thread-safe set and renders them into a
 * plain-text message body for one recipient kind. PrepareContentFor returns null when there is
 * nothing to send, and otherwise a header followed by one section per concrete alert class.
 */
using System.Collections.Concurrent;
using System.Text;
using TELTATRO.ETL.Core.Domain.Model;
using Humanizer;

namespace TELTATRO.ETL.Core.Alerts;

public class AlertBatch
{
    public JobSpecification JobSpecification { get; }
    public ConcurrentDictionary<AlertType, byte> Alerts { get; }

    public AlertBatch(JobSpecification jobSpecification)
    {
        JobSpecification = jobSpecification;

        Alerts = new ConcurrentDictionary<AlertType, byte>();
    }

    /// <summary>
    /// TryAdd returns false when the key is already present, so adding the same alert twice keeps
    /// one entry. The byte value is never read.
    /// </summary>
    public void AddToAlerts(AlertType alertType) => Alerts.TryAdd(alertType, default);

    public string? PrepareContentFor(AlertRecipient forAlertRecipient)
    {
        // Null means nothing to send: either no alerts at all, or no alert for this recipient has
        // text.
        if (Alerts.Count == 0)
            return null;

        // InternalOnly is zero, and HasFlag with zero is true for any value, so an InternalOnly
        // request matches every alert.
        if (Alerts.All(x => string.IsNullOrWhiteSpace(x.Key.AlertText) || !x.Key.AlertRecipient.HasFlag(forAlertRecipient)))
            return null;

        var errorMessageBodyBuilder = new StringBuilder(
            $"The following warnings were found for job '{JobSpecification.JobName}' in tenant '{JobSpecification.TenantCode}': " +
            $"{Environment.NewLine}{Environment.NewLine}");

        // Matching alerts are sorted by concrete class name and grouped by class. A section can
        // still list blank texts, because the check above needs only one alert with non-blank
        // text.
        foreach (var group in Alerts.Where(x => x.Key.AlertRecipient.HasFlag(forAlertRecipient))
                     .OrderBy(x => x.Key.GetType().Name)
                     .GroupBy(x => x.Key.GetType()).Distinct())
        {
            errorMessageBodyBuilder.AppendLine($"**** Type: {group.Key.Name.Humanize()} ****");

            foreach (var alertType in group.Select(x => x.Key))
                errorMessageBodyBuilder.AppendLine(alertType.AlertText);

            errorMessageBodyBuilder.AppendLine(Environment.NewLine);
        }

        return errorMessageBodyBuilder.ToString();
    }
}
