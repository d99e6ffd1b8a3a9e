// Stand-in for nopCommerce (not the real framework): message templates, email accounts and the email queue.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Messages;

public class MessageTemplate : BaseEntity
{
    public string Name { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public bool IsActive { get; set; }
    public int EmailAccountId { get; set; }
    public bool LimitedToStores { get; set; }
}

public class EmailAccount : BaseEntity
{
    public string Email { get; set; }
    public string DisplayName { get; set; }
}

/// <summary>
/// Unlike nopCommerce's QueuedEmail, this stub has no SentOnUtc or SentTries, so a row records
/// nothing about its sending.
/// </summary>
public class QueuedEmail : BaseEntity
{
    public string From { get; set; }
    public string FromName { get; set; }
    public string To { get; set; }
    public string ToName { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public string AttachmentFilePath { get; set; }
    public string AttachmentFileName { get; set; }
    public int EmailAccountId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class EmailAccountSettings : ISettings
{
    public int DefaultEmailAccountId { get; set; }
}
