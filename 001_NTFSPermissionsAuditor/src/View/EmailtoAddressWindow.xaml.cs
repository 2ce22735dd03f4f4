/*
 * Collects recipient, CC, subject and message for an email, with the window as its own binding
 * source. Setup fills the subject and message. SendCommand only sets DialogResult to true, which
 * ends the dialog and leaves the four string properties for the caller.
 */
using Syncfusion.Windows.Shared;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for EmailtoAddressWindow.xaml
    /// </summary>
    public partial class EmailtoAddressWindow : Window
    {
        public string EmailTo { get; set; }
        public string EmailCC { get; set; }
        public string EmailSubject { get; set; }
        public string EmailMsg { get; set; }

        public ICommand SendCommand { get; set; }

        public EmailtoAddressWindow()
        {
            this.InitializeComponent();
            SkinStorage.SetVisualStyle(this, "Metro");
            this.DataContext = this;

            this.SendCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() =>
            {
                this.DialogResult = true;
            });
        }

        public void Setup(string subject, string message)
        {
            this.EmailSubject = subject;
            this.EmailMsg = message;
        }
    }
}
