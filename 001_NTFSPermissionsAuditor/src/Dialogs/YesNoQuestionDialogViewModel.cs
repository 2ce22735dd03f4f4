/*
 * View model for a question dialog with configurable button labels and visibility for the negative
 * and middle buttons. Positive and negative map to Yes and No, and the middle button closes with
 * Cancel.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs;

public partial class YesNoQuestionDialogViewModel : DialogViewModelBase
{
    #region Observable properties
    private string _message;
    public string Message
    {
        get { return _message; }
        set { SetProperty(ref _message, value); }
    }

    private Visibility _showNegative;
    public Visibility ShowNegative
    {
        get { return _showNegative; }
        set { SetProperty(ref _showNegative, value); }
    }

    private string _positiveLabel = "Yes";
    public string PositiveLabel
    {
        get { return _positiveLabel; }
        set { SetProperty(ref _positiveLabel, value); }
    }

    private string _negativeLabel = "No";
    public string NegativeLabel
    {
        get { return _negativeLabel; }
        set { SetProperty(ref _negativeLabel, value); }
    }

    private string _middleLabel = "";
    public string MiddleLabel
    {
        get { return _middleLabel; }
        set { SetProperty(ref _middleLabel, value); }
    }

    /// <summary>
    /// The middle button starts hidden, so the dialog shows two buttons unless a caller turns it
    /// on.
    /// </summary>
    private Visibility _showMiddleOption = Visibility.Collapsed;
    public Visibility ShowMiddleOption
    {
        get { return _showMiddleOption; }
        set { SetProperty(ref _showMiddleOption, value); }
    }


    #endregion

    public YesNoQuestionDialogViewModel(ILogger<YesNoQuestionDialogViewModel> logger) : base(logger)
    {
        this.PositiveResult = DialogResult.Yes;
        this.NegativeResult = DialogResult.No;
    }

    /// <summary>
    /// The toolkit generates MiddleCommand; its parameter must be the dialog Window, because it is
    /// cast before closing with Cancel.
    /// </summary>
    [RelayCommand]
    private void Middle(object window)
    {
        if (SaveData(window))
        {
            CloseDialogWithResult((Window)window, DialogResult.Cancel);
        }
    }
}
