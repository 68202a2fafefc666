using System.Security.Cryptography.X509Certificates;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace Dalvino.Valvidex.Local.Core.Avalonia
{
    /// <summary>
    /// Runs the Avalonia UI loop and shows the windows on its thread for callers on other threads.
    /// </summary>
    public static class AvaloniaCore
    {
        /// <summary>
        /// Runs the UI loop on the calling (main) thread until an explicit shutdown; no window is open
        /// between choices.
        /// </summary>
        public static void Init(string[] args)
        {
            AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        }

        /// <summary>
        /// Shows the chooser on the UI thread and blocks the calling thread until it closes.
        /// </summary>
        /// <returns>The chosen certificate, or null</returns>
        public static X509Certificate2 ShowCertChooseWindow(X509Certificate2Collection collection, string message)
        {
            return Dispatcher.UIThread
                .InvokeAsync(() => new CertChooseWindow(collection, message).ChooseCert())
                .GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// The application: the Fluent theme for the windows.
    /// </summary>
    public class App : Application
    {
        public override void Initialize()
        {
            Styles.Add(new FluentTheme());
        }
    }
}
