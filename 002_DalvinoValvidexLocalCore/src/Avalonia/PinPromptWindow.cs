using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System.Security.Cryptography.X509Certificates;


namespace Dalvino.Valvidex.Local.Core.Avalonia
{
    /// <summary>
    /// PIN entry window
    /// </summary>
    public class PinPromptWindow : Window
    {
        bool pressedOK = false;

        public PinPromptWindow()
        {

        }

        /// <summary>
        /// Avalonia constructor
        /// </summary>
        /// <param name="message">Message to display</param>
        public PinPromptWindow(string message)
        {
            // Loads XAML and binds the message; the parameterless constructor skips both.
            InitializeComponent(message);
        }

        private void InitializeComponent(string message)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            CanResize = false;
            Width = 500;
            SizeToContent = SizeToContent.Height;
            //Style
            AvaloniaXamlLoader.Load(this);
            ////Context for window
            DataContext = new PinWinUiData(message);
        }

        /// <summary>
        /// Enter PIN
        /// </summary>
        /// <returns>PIN or empty if closed without pressing OK or PIN not specified</returns>
        public Task<string> EnterPin()
        {
            var tcs = new TaskCompletionSource<string>();
            // Every close path completes the task with either the PIN or an empty string.
            Closed += (b, e) =>
            {
                // Pin stays null until the user types, as the binding only writes on edit.
                var pin = ((PinWinUiData)DataContext)?.Pin;
                // An empty or never-typed PIN counts as cancel, so callers cannot tell cancel from
                // an empty entry.
                if (pressedOK == true && !string.IsNullOrEmpty(pin))
                    tcs.TrySetResult(pin);
                else//Window was closed by alt+F4 or other means
                    tcs.TrySetResult("");
            };
            // Non-modal; the PIN arrives through the returned task once the window closes.
            this.Show();

            return tcs.Task;
        }

        /// <summary>
        /// OK button click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void OnOkButtonClick(object sender, RoutedEventArgs args)
        {
            // Set before Close so the Closed handler sees OK was pressed.
            pressedOK = true;
            Close();
        }

        /// <summary>
        /// Cancel button click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void OnCancelButtonClick(object sender, RoutedEventArgs args)
        {
            pressedOK = false;
            Close();
        }
    }

    /// <summary>
    /// Window custom UI data
    /// </summary>
    class PinWinUiData
    {
        public string Message { get; }
        public string Pin { get; set; }
        public PinWinUiData(string message)
        {
            Message = message;
        }
    }
}
