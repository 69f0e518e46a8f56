/*
 * Tests how job alerts are routed. The first test stores user settings in a local stub data-list
 * service and registers users in an in-memory identity directory. It then runs SendAllAlerts on a
 * finished JobRunReport and reads back the sagas posted to an in-memory service bus. The bus holds
 * each saga as a JSON string, so it is deserialized with type names kept to restore its concrete
 * task types. The second test checks which alerts an AlertBatch puts into the content for each
 * recipient kind, and when it returns null instead of text.
 */
using Newtonsoft.Json;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.Core.Alerts;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.IdentityClient.Basic.Queries;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;

namespace TELTATRO.ETL.Core.Tests;

public class AlertTests
{
    [Fact]
    public async Task SendAllAlerts_SendsOneSagaToTheInternalAddressAndOneToEachOptedInUserKnownToIdentity()
    {
        var (server, b3CRUDService) = TestHost.StartDataListService();
        using var _ = server;
        // The EmailAlerts values mix a boolean with strings in different cases. Only the "false"
        // user gets no email or log line, so true, "true" and "True" are all expected to count as
        // opted in.
        foreach (var (userID, emailAlerts) in new[] { ("ada", (object)true), ("bob", "false"), ("ghost", "true"), ("nomail", "True") })
            await b3CRUDService.Upsert("UserSetting", userID, "store", new { UserID = userID, EmailAlerts = emailAlerts });
        // Of the three opted-in IDs, only "ada" has both an identity entry and an email. "ghost"
        // has no entry and "nomail" has no email, so each of those must be logged rather than
        // emailed.
        var identityDirectory = new InMemoryIdentityDirectory();
        identityDirectory.Add(new IdentityUser { ID = "ada", FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.com" });
        identityDirectory.Add(new IdentityUser { ID = "bob", Email = "bob@example.com" });
        identityDirectory.Add(new IdentityUser { ID = "nomail", Name = "No Mail" });
        var log = new StringWriter();
        var serviceBus = new InMemoryServiceBus<Saga>();
        var jobSpecification = TestHost.Spec("Load");
        var jobRunResult = new JobRunResult(jobSpecification.InstanceID, jobSpecification);
        // One alert targets users with email and one targets internal recipients only. This lets
        // the body checks below tell the two sagas apart.
        jobRunResult.AddJobAlert(new TestAlert("for users", AlertRecipient.AnyUserWithEmail));
        jobRunResult.AddJobAlert(new TestAlert("for staff", AlertRecipient.InternalOnly));
        var report = new JobRunReport(jobSpecification, Guid.NewGuid(), jobSpecification.InstanceID, null);
        report.Finish([jobRunResult], 1);

        await report.SendAllAlerts(jobSpecification, serviceBus, b3CRUDService, identityDirectory, new ConsoleErrorLogger(log), sendUserAlerts: true, sendSystemAlerts: true);

        var sagas = serviceBus.GetMessages(KnownService.Workflow)
            .Select(message => JsonConvert.DeserializeObject<Saga>(message, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All })!)
            .ToArray();
        // Each saga must carry exactly one email task. Assert.Single both checks this and pulls
        // the task out.
        var emails = sagas.Select(saga => Assert.Single(saga.EmailTasks)).ToArray();
        Assert.All(sagas, saga => Assert.Equal(("Workflow Job Alert", "T1"), (saga.Name, saga.TenantCode)));
        // The internal recipient comes first, so emails[0] is the internal saga and emails[1] is
        // the user's.
        Assert.Equal(new[] { "notifications-staging@company.example", "ada@example.com" }, emails.Select(x => x.ToEmail));
        Assert.Equal(new[] { "Data Platform Test Alert Notifications", "Ada Lovelace" }, emails.Select(x => x.ToName));
        Assert.Contains("for staff", emails[0].Body);
        Assert.DoesNotContain("for staff", emails[1].Body);
        Assert.Contains("User found in UserSetting but not in Identity Server: 'ghost'", log.ToString());
        Assert.Contains("User nomail does not have email configured.", log.ToString());
    }

    [Fact]
    public void AlertBatch_PreparesForEachRecipientOnlyTheAlertsMeantForIt()
    {
        var batch = new AlertBatch(TestHost.Spec("Load"));
        // A batch with no alerts prepares null rather than an empty body.
        Assert.Null(batch.PrepareContentFor(AlertRecipient.InternalOnly));
        var userAlert = new TestAlert("negative amount", AlertRecipient.AnyUserWithEmail);
        batch.AddToAlerts(userAlert);
        // The same alert object is added twice. Splitting the content on its text and skipping the
        // first piece must leave exactly one piece, so it appears only once.
        batch.AddToAlerts(userAlert);
        // An SMS-only alert stays out of the email content, yet the internal content includes it
        // along with the user alert.
        batch.AddToAlerts(new TestAlert("text for phones", AlertRecipient.AnyUserWithSMS));

        var internalContent = batch.PrepareContentFor(AlertRecipient.InternalOnly)!;
        var emailContent = batch.PrepareContentFor(AlertRecipient.AnyUserWithEmail)!;

        Assert.StartsWith("The following warnings were found for job 'Load' in tenant 'T1': ", emailContent);
        Assert.Contains("**** Type: Test alert ****", emailContent);
        Assert.Single(emailContent.Split("negative amount").Skip(1));
        Assert.DoesNotContain("text for phones", emailContent);
        Assert.Contains("text for phones", internalContent);
        Assert.Contains("negative amount", internalContent);

        var blankBatch = new AlertBatch(TestHost.Spec("Load"));
        // A whitespace-only user alert yields null email content even though the batch also holds
        // an internal alert. Blank text therefore counts as nothing to send.
        blankBatch.AddToAlerts(new TestAlert(" ", AlertRecipient.AnyUserWithEmail));
        blankBatch.AddToAlerts(new TestAlert("for staff", AlertRecipient.InternalOnly));
        Assert.Null(blankBatch.PrepareContentFor(AlertRecipient.AnyUserWithEmail));
    }
}
