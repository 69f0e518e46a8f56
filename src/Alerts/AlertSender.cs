/*
 * Turns prepared alert text into email tasks queued on the workflow service bus.
 * SendAlertsForUsersInTenant reads the UserSetting rows in the job's data store whose EmailAlerts
 * field is "true" and resolves each UserID through the identity service. Users missing from
 * identity or without an email get an error-log entry and are skipped, and every other user gets
 * one saga. SendAlertsToOnlyInternalSystem enqueues a single saga to a fixed internal recipient
 * instead. Both build the saga with SagaBuilder and publish it the same way.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using Newtonsoft.Json;
using static TELTATRO.Messaging.Core.Workflow.BuilderExtensions.CommunicationServiceTasks;

namespace TELTATRO.ETL.Core.Alerts;

public class AlertSender
{
    private readonly IServiceBusPublisherFactory<Saga> _serviceBusPublisherFactory;
    private readonly IB3CRUDService _b3CRUDService;
    private readonly IdentityClient.Basic.Queries.IIdentityServiceQueries _identityServiceQueries;
    private readonly IErrorLogger _errorLogger;

    public AlertSender(IServiceBusPublisherFactory<Saga> serviceBusPublisherFactory, IB3CRUDService b3CRUDService,
        IdentityClient.Basic.Queries.IIdentityServiceQueries identityServiceQueries, IErrorLogger errorLogger)
    {
        _serviceBusPublisherFactory = serviceBusPublisherFactory;
        _b3CRUDService = b3CRUDService;
        _identityServiceQueries = identityServiceQueries;
        _errorLogger = errorLogger;
    }

    public async Task SendAlertsForUsersInTenant(JobSpecification jobSpecification, string content)
    {
        var userIDs = await GetUsersInTenantForEmailAlert(jobSpecification.DataStoreName);

        // One publisher is created up front and reused for every user. An empty user list enqueues
        // nothing.
        var serviceBusPublisher = _serviceBusPublisherFactory.CreateMessagePublisher(KnownService.Workflow, true);

        foreach (var userID in userIDs)
        {
            var identityUser = await _identityServiceQueries.GetUserByID(userID);

            // The continue statements below make sure one bad user record does not stop alerts to
            // the remaining users.
            if (identityUser is null)
            {
                _errorLogger.AddToErrorLog(
                    $"User found in UserSetting but not in Identity Server: '{userID}'",
                    "Please verify the users in both UserSetting and Users are connected with UserID",
                    null,
                    jobSpecification.TenantCode);
                continue;
            }

            if (string.IsNullOrEmpty(identityUser.Email))
            {
                _errorLogger.AddToErrorLog(
                    $"User {userID} does not have email configured.",
                    "Please verify the user is set up for email alerts.",
                    null,
                    jobSpecification.TenantCode);
                continue;
            }
            
            // With both names null or empty the interpolation yields a single space, so the length
            // check below catches exactly that case. With only one name, for example "Ann", the
            // result is "Ann " and is kept as is.
            var userName = ($"{identityUser.FirstName} {identityUser.LastName}");

            if (userName.Length <= 1)
                // Try to use the identity user name as a fallback if first and last name are not available
                userName = identityUser.Name ?? identityUser.Email;

            var saga = new SagaBuilder()
                .CreateSaga("Workflow Job Alert", jobSpecification.TenantCode)
                .AddSendEmailTask(EmailTaskParameters.Create(null, jobSpecification.TenantCode, userName,
                    identityUser.Email, "Data Platform Alert!", content, null, null, "alert.monitor@vendor.example",
                    "NoReply", "notification@company.example",  null,
                    null, null, null))
                .Build();

            // TypeNameHandling.All writes .NET type metadata for every object in the JSON, so the
            // saga's tasks keep their concrete types when read back.
            await serviceBusPublisher.EnqueueMessage(saga, TypeNameHandling.All);
        }
    }

    /// <summary>
    /// The match is on the string "true", not a boolean. One UserID string is returned per matching
    /// row.
    /// </summary>
    private async Task<string[]> GetUsersInTenantForEmailAlert(string dataStoreName)
    {
        var results =
            await _b3CRUDService.GetByFieldValue("UserSetting", "EmailAlerts", "true",
                dataStoreName);

        return results.Select(x => x.GetSafeStringValue("UserID")).ToArray();
    }

    /// <summary>
    /// No user lookup happens here. Exactly one message goes out, and the argument that carries a
    /// sender address on the per-user path is null.
    /// </summary>
    public async Task SendAlertsToOnlyInternalSystem(JobSpecification jobSpecification, string content)
    {
        var serviceBusPublisher = _serviceBusPublisherFactory.CreateMessagePublisher(KnownService.Workflow, true);

        var saga = new SagaBuilder()
            .CreateSaga("Workflow Job Alert", jobSpecification.TenantCode)
            .AddSendEmailTask(EmailTaskParameters.Create(null, jobSpecification.TenantCode, 
                "Data Platform Test Alert Notifications", "notifications-staging@company.example", 
                "Data Platform Alert!",content,null,null,null, 
                "NoReply", "notification@company.example",  null,
                    null, null, null))
            .Build();

        await serviceBusPublisher.EnqueueMessage(saga, TypeNameHandling.All);
    }
}
