/*
 * Plain data object carrying the To, CC, subject and body text of an email back from a dialog,
 * alongside whatever the base result holds.
 */
namespace NTFSPermissionsAuditor.Dialogs
{
    public class CustomizeEmailDialogResult : DialogResultBase
    {
        public string EmailTo
        {
            get;
            set;
        }

        public string EmailCC
        {
            get;
            set;
        }

        public string EmailSubject
        {
            get;
            set;
        }

        public string EmailBody
        {
            get;
            set;
        }
    }
}
