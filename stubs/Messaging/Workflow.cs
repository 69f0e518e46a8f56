// Stands in for the maker's package TELTATRO.Messaging.Core (namespaces .Workflow, .Workflow.Parameters, .Workflow.BuilderExtensions), which no registry serves.
using TELTATRO.Messaging.Core.Workflow.Parameters;

namespace TELTATRO.Messaging.Core.Workflow
{
    /// <summary>
    /// A named workflow for one tenant, with the email tasks it sends.
    /// </summary>
    public class Saga
    {
        public string Name { get; set; } = "";
        public string TenantCode { get; set; } = "";
        public List<EmailTaskParameters> EmailTasks { get; set; } = [];
    }

    public class SagaBuilder
    {
        internal Saga? Saga { get; private set; }

        public SagaBuilder CreateSaga(string name, string tenantCode)
        {
            Saga = new Saga { Name = name, TenantCode = tenantCode };
            return this;
        }

        public Saga Build() => Saga ?? throw new InvalidOperationException("CreateSaga must be called before Build.");
    }
}

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    /// <summary>
    /// One email: its recipient, content and sender, with optional copies, reply-to and attachment.
    /// </summary>
    public record EmailTaskParameters(string? TemplateName, string TenantCode, string ToName, string ToEmail,
        string Subject, string Body, string? CcName, string? CcEmail, string? BccEmail, string FromName, string FromEmail,
        string? ReplyToName, string? ReplyToEmail, string? AttachmentName, string? AttachmentContent)
    {
        public static EmailTaskParameters Create(string? templateName, string tenantCode, string toName, string toEmail,
            string subject, string body, string? ccName, string? ccEmail, string? bccEmail, string fromName, string fromEmail,
            string? replyToName, string? replyToEmail, string? attachmentName, string? attachmentContent) =>
            new(templateName, tenantCode, toName, toEmail, subject, body, ccName, ccEmail, bccEmail, fromName, fromEmail,
                replyToName, replyToEmail, attachmentName, attachmentContent);
    }
}

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    public static class CommunicationServiceTasks
    {
        /// <summary>
        /// Adds a task that sends one email to the saga being built.
        /// </summary>
        public static SagaBuilder AddSendEmailTask(this SagaBuilder sagaBuilder, EmailTaskParameters emailTaskParameters)
        {
            (sagaBuilder.Saga ?? throw new InvalidOperationException("CreateSaga must be called before adding tasks."))
                .EmailTasks.Add(emailTaskParameters);
            return sagaBuilder;
        }
    }
}
