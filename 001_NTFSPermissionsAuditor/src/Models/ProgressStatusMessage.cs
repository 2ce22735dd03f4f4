namespace NTFSPermissionsAuditor.Models
{
    /// <summary>
    /// Progress message sent through the messenger: Notification is the item (e.g. "Status:"), Content its value
    /// </summary>
    public class ProgressStatusMessage
    {
        public ProgressStatusMessage(string content, string notification)
        {
            Content = content;
            Notification = notification;
        }

        public string Content { get; }

        public string Notification { get; }
    }
}
