using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

using System.Security.Cryptography.X509Certificates;

namespace Dalvino.Valvidex.Local.Core.Avalonia
{
    /// <summary>
    /// Certificate chooser window
    /// </summary>
    public class CertChooseWindow : Window
    {
        bool pressedOK = false;

        /// <summary>
        /// Parameterless constructor creates an empty window without XAML or data context.
        /// </summary>
        public CertChooseWindow()
        {
        }

        /// <summary>
        /// Avalonia main constructor
        /// </summary>
        /// <param name="collection">Certs to select from</param>
        /// <param name="message">Message to display</param>
        public CertChooseWindow(X509Certificate2Collection collection, string message)
        {
            // Loading XAML here binds the list and message; the parameterless constructor loads
            // nothing.
            this.InitializeComponent(collection, message);
        }

        private void InitializeComponent(X509Certificate2Collection collection, string message)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            CanResize = false;
            Width = 500;
            SizeToContent = SizeToContent.Height;

            //Style
            AvaloniaXamlLoader.Load(this);
            ////Context for window
            DataContext = new UiData(collection, message);
        }

        /// <summary>
        /// Choose a cert from the collection of passed certs
        /// </summary>
        /// <returns>X509Certificate2 chosen by user or null</returns>
        public Task<X509Certificate2> ChooseCert()
        {
            // TrySetResult is used so a second Closed firing cannot throw on an already completed
            // task.
            var tcs = new TaskCompletionSource<X509Certificate2>();
            // The result is set only from Closed, so the task stays pending until the window
            // closes, whichever way that happens.
            Closed += (b, e) =>
            {
                // Only the OK button sets pressedOK; closing by any other route yields null.
                if (pressedOK == true)
                    tcs.TrySetResult(((UiData)DataContext).SelectedItem?.Cert);
                else//Window was closed by alt+F4 or other means
                    tcs.TrySetResult(null);
            };
            // Show is non-modal and returns at once; callers await the returned task rather than
            // this call.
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
            // Must be set before Close, because Close raises Closed, which reads this flag.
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
    /// Custom UI data for window
    /// </summary>
    class UiData
    {
        public List<SelectCertificateModel> Items { get; set; }
        public SelectCertificateModel SelectedItem { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Each certificate becomes one list row; an empty collection leaves the list empty and OK
        /// returns null.
        /// </summary>
        public UiData(X509Certificate2Collection collection, string message)
        {
            Items = new List<SelectCertificateModel>();
            foreach (var cert in collection)
            {
                Items.Add(new SelectCertificateModel
                {
                    SerialNumber = cert.SerialNumber,
                    Text = $"{cert.GetNameInfo(X509NameType.SimpleName, false)} / {cert.GetNameInfo(X509NameType.SimpleName, true)} / {cert.NotAfter}",
                    Cert = cert
                });
            }

            Message = message;
        }
    }

    /// <summary>
    /// item model for element list
    /// </summary>
    class SelectCertificateModel
    {
        public string SerialNumber { get; set; }
        public string Text { get; set; }
        public X509Certificate2 Cert { get; set; }
    }
}
