/*
 * Holds what a two-button question dialog binds to: title, message, button labels, button
 * visibility and the chosen result. Each setter raises a change notification only when the stored
 * value changes, and string properties compare ignoring case. The two commands set Result to OK or
 * Cancel and then close the command parameter if it implements IAssayCloseDialog. The view must
 * therefore pass itself as the parameter for the dialog to close. ApplicationQuestionViewModel
 * adds nothing to DialogViewModel.
 */
using System.Windows;
using Microsoft.Practices.Prism.ViewModel;
using MIRONO.Infrastructure.Commands;

namespace MIRONO.Presentation.Shell.ViewModel.Dialog
{
    using Abstraction;

    public class ApplicationQuestionViewModel : DialogViewModel
    {
        public ApplicationQuestionViewModel() { }
    }

    public class DialogViewModel : NotificationObject
    {
        /// <summary>
        /// Backing field for Result, despite its name.
        /// </summary>
        private MessageBoxResult _ok;
        private string _positiveButtonLabel;
        private string _negativeButtonLabel;
        private bool _isPositiveButtonVisible;
        private bool _isNegativeButtonVisible;
        private string _message;
        private string _title;

        public DialogViewModel()
        {
            // These defaults give a modal OK/Cancel dialog with both buttons shown, and Result
            // stays None until a button is pressed.
            PositiveResponseCommand = new RelayCommand(ExecutePositiveResponse, CanExecutePositiveResponse);
            NegativeResponseCommand = new RelayCommand(ExecuteNegativeResponse, CanExecuteNegativeResponse);
            PositiveButtonLabel = "OK";
            NegativeButtonLabel = "Cancel";
            IsNegativeButtonVisible = true;
            IsPositiveButtonVisible = true;
            IsModal = true;
            Result = MessageBoxResult.None;
        }

        private bool CanExecuteNegativeResponse(object arg)
        {
            return true;
        }

        private void ExecuteNegativeResponse(object obj)
        {
            // Result is set before the close call. If obj is null or not an IAssayCloseDialog,
            // only Result changes and the dialog stays open.
            Result = MessageBoxResult.Cancel;           
            (obj as IAssayCloseDialog)?.Close();
        }

        /// <summary>
        /// Plain auto-property with no change notification; the constructor sets it to true and
        /// this class never reads it.
        /// </summary>
        public bool IsModal { get; set; }

        private bool CanExecutePositiveResponse(object arg)
        {
            return true;
        }

        private void ExecutePositiveResponse(object obj)
        {
            Result = MessageBoxResult.OK;           
            (obj as IAssayCloseDialog)?.Close();           
        }

        public RelayCommand PositiveResponseCommand { get; private set; }

        public RelayCommand NegativeResponseCommand { get; private set; }

        public MessageBoxResult Result
        {
            get { return _ok; }
            set
            {
                // An equal value is skipped, so pressing the same button twice raises no second
                // notification.
                if (value == _ok) return;
                _ok = value;
                RaisePropertyChanged(() => Result);
            }
        }

        public string PositiveButtonLabel
        {
            get { return _positiveButtonLabel; }
            set
            {
                // Case-insensitive check: a change only in letter case, such as "ok" to "OK", is
                // ignored and the old text stays. Two nulls compare equal, so null is stored only
                // once.
                if (string.Compare(_positiveButtonLabel, value, System.StringComparison.OrdinalIgnoreCase) == 0)
                    return;
                _positiveButtonLabel = value;
                RaisePropertyChanged(() => PositiveButtonLabel);
            }
        }

        public string NegativeButtonLabel
        {
            get { return _negativeButtonLabel; }
            set
            {
                if (string.Compare(_negativeButtonLabel, value, System.StringComparison.OrdinalIgnoreCase) == 0)
                    return;
                _negativeButtonLabel = value;
                RaisePropertyChanged(() => NegativeButtonLabel);
            }
        }

        public bool IsPositiveButtonVisible
        {
            get { return _isPositiveButtonVisible; }
            set
            {
                if (_isPositiveButtonVisible == value)
                    return;
                _isPositiveButtonVisible = value;
                RaisePropertyChanged(() => IsPositiveButtonVisible);
            }
        }

        public bool IsNegativeButtonVisible
        {
            get { return _isNegativeButtonVisible; }
            set
            {
                if (_isNegativeButtonVisible == value) return;
                _isNegativeButtonVisible = value;
                RaisePropertyChanged(() => IsNegativeButtonVisible);
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                // Same case-insensitive rule as the labels; null replaces a non-null message
                // because the two compare unequal.
                if (string.Compare(value, _message, System.StringComparison.OrdinalIgnoreCase) == 0) return;
                _message = value;
                RaisePropertyChanged(() => Message);
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (string.Compare(value, _title, System.StringComparison.OrdinalIgnoreCase) == 0) return;
                _title = value;
                RaisePropertyChanged(() => Title);
            }
        }
    }
}
