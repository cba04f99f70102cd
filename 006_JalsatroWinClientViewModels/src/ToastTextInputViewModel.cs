/*
 * Extends the yes/no toast with a prompt fixed at construction and an editable text value. The
 * text starts as an empty string rather than null and raises a change notification only when it
 * differs.
 */
namespace Jalsatro.WinClient.ViewModels
{
    public class ToastTextInputViewModel : ToastYesNoViewModel
    {
        public ToastTextInputViewModel(string message, string prompt = null)
            : base(message)
        {
            TextEntryPrompt = prompt;
        }

        public string TextEntryPrompt { get; private set; }

        private string _enteredText = string.Empty;
        public string EnteredText
        {
            get { return _enteredText; }
            set
            {
                if (_enteredText == value)
                {
                    return;
                }

                _enteredText = value;
                OnPropertyChanged("EnteredText");
            }
        }
    }
}
