/*
 * Gives dialog view models a title, a recorded answer, and Save and Cancel commands whose
 * parameter is the window. Each command first calls a virtual hook, SaveData(window) or
 * CancelData(). Only if that returns true does it record PositiveResult or NegativeResult and
 * close the window, so an override returning false keeps the dialog open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs
{
    public partial class DialogViewModelBase : ObservableObject
    {
        internal readonly ILogger<DialogViewModelBase> _log;

        [ObservableProperty]
        private string dialogTitle = "Dialog";

        public DialogResult UserDialogResult { get; set; }

        /// <summary>
        /// These public fields can be replaced, for example with Yes and No, so the same two
        /// commands report other answers.
        /// </summary>
        public DialogResult PositiveResult = DialogResult.Save;
        public DialogResult NegativeResult = DialogResult.Cancel;

        public DialogViewModelBase(ILogger<DialogViewModelBase> logger)
        {
            _log = logger;
        }

        // Cancel button

        private RelayCommand<object> _cancelCommand;

        public IRelayCommand<object> CancelCommand => _cancelCommand ??
            (_cancelCommand = new RelayCommand<object>(Cancel));

        private void Cancel(object window)
        {
            if (CancelData())
                CloseDialogWithResult((Window)window, NegativeResult);
        }

        // Save button

        private RelayCommand<object> _saveCommand;

        public IRelayCommand<object> SaveCommand => _saveCommand ??
            (_saveCommand = new RelayCommand<object>(Save));

        private void Save(object window)
        {
            if (SaveData(window))
                CloseDialogWithResult((Window)window, PositiveResult);
        }

        public virtual bool SaveData(object window)
        {
            return true;
        }

        public virtual bool CancelData()
        {
            return true;
        }

        public virtual void Setup()
        { }

        public virtual void CleanUpData()
        { }

        /// <summary>
        /// Setting DialogResult to true closes a modal window and makes ShowDialog return true for
        /// Cancel too, so UserDialogResult carries the real answer. With a null window, the answer
        /// is only recorded.
        /// </summary>
        public void CloseDialogWithResult(Window dialog, DialogResult result)
        {
            UserDialogResult = result;
            if (dialog != null)
                dialog.DialogResult = true;
        }
    }
}
