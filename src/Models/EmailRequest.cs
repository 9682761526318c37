using System.Collections.Generic;

namespace RenraTo.Models
{
    /// <summary>
    /// One outgoing mail. Attachments carry their content as base64, beside the form files that
    /// SendWithFilesAsync takes.
    /// </summary>
    public class EmailRequest
    {
        public List<string> To { get; set; } = new();
        public List<string>? Cc { get; set; }
        public List<string>? Bcc { get; set; }
        public string? ReplyTo { get; set; }
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        public bool IsHtml { get; set; }
        public List<EmailAttachment>? Attachments { get; set; }
    }

    public class EmailAttachment
    {
        public string FileName { get; set; } = "";
        public string Base64 { get; set; } = "";
        public string? ContentType { get; set; }
    }
}
