/*
 * Checks the Child's IPC contract in two ways. Hello is called over a loopback TCP client against
 * a contract host that Helpers starts in this process. SelectCertificateFrom is run on a worker
 * thread while the test pumps the headless Avalonia dispatcher, so its certificate window can open
 * and be answered. Choose catches the opened window through a class handler and passes it to a
 * callback that clicks it, then waits for the call's result; PumpUntil bounds both waits.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Dalvino.Valvidex.Local.Core;
using Dalvino.Valvidex.Local.Core.Avalonia;
using Dalvino.Valvidex.Local.Core.Models;
using JKang.IpcServiceFramework;
using Xunit;

namespace Security.Tests
{
    public class ChildTests
    {
        [Fact]
        public async Task Hello_CrossesTheIpcWithTheUsersName()
        {
            var client = new IpcServiceClientBuilder<IChildrenActionContract>()
                .UseTcp(IPAddress.Loopback, Helpers.StartIpcChild()).Build();

            // The contract host runs in this process, so Hello is expected to answer with the name
            // of the user running the tests.
            Assert.Equal(Environment.UserName, await client.InvokeAsync(x => x.Hello()));
        }

        [AvaloniaFact]
        public void SelectCertificateFrom_AnswersWithTheCertificateChosenInTheWindow()
        {
            using var first = Helpers.Certificate("CN=Security Test First");
            // The second certificate gets a distinct issuer, so the model's Issuer is checked
            // apart from its Name.
            using var second = Helpers.Certificate("CN=Security Test Second", "CN=Security Test Issuer");
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.AddRange(new X509Certificate2Collection { first, second });
            try
            {
                var chosen = Choose(window =>
                {
                    // The index comes from the store's own enumeration order, so it selects the
                    // second certificate only if the window lists the store in that same order.
                    var index = store.Certificates.Cast<X509Certificate2>().ToList()
                        .FindIndex(c => c.Thumbprint == second.Thumbprint);
                    window.GetLogicalDescendants().OfType<ListBox>().Single().SelectedIndex = index;
                    CoreTests.Click(window, "OK");
                });
                // Certificate is the base64 of the DER bytes, while Name and Issuer carry the
                // common names without the "CN=" prefix.
                Assert.Equal(Convert.ToBase64String(second.RawData), chosen.Certificate);
                Assert.Equal("Security Test Second", chosen.Name);
                Assert.Equal("Security Test Issuer", chosen.Issuer);
                Assert.Equal(new DateTimeOffset(second.NotAfter), chosen.ValidTo);

                // Cancel is expected to give a null model rather than an empty one.
                Assert.Null(Choose(window => CoreTests.Click(window, "Cancel")));
            }
            finally
            {
                // The certificates are removed even when an assertion fails, so they do not pile
                // up in the user's store across runs.
                store.RemoveRange(new X509Certificate2Collection { first, second });
            }
        }

        /// <summary>
        /// Asks the contract from another thread, as the IPC server does, and answers the window that opens.
        /// </summary>
        private static GetCertificateModel Choose(Action<Window> answer)
        {
            Window opened = null;
            // The using disposes the handler when Choose returns, so windows opened by a later
            // Choose do not overwrite opened.
            using var tracking = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, e) => opened = (Window)s);
            // The test itself runs on the UI thread, so the call must run elsewhere while this
            // thread keeps running dispatcher jobs for the window.
            var call = Task.Run(() => new ChildrenActionContract()
                .SelectCertificateFrom("My", CertificatePurpose.Signing, "Choose the second", false));

            // The loop also stops when the call completes, so a call that returns without opening
            // a window fails at IsType instead of waiting out the deadline.
            PumpUntil(() => opened != null || call.IsCompleted);
            Assert.IsType<CertChooseWindow>(opened);
            answer(opened);
            PumpUntil(() => call.IsCompleted);
            return call.Result;
        }

        private static void PumpUntil(Func<bool> done)
        {
            // Once 30 seconds pass, the loop just returns and leaves the caller's assertions to
            // fail.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!done() && DateTime.UtcNow < deadline)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
        }
    }
}
