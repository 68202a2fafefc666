using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Dalvino.Valvidex.Local.Session
{
    class Program
    {
        private static readonly log4net.ILog log;

        static Program()
        {
            log4net.Config.XmlConfigurator.Configure(new FileInfo("log4net.config"));
            log = log4net.LogManager.GetLogger(typeof(Program));
        }

        static async Task Main(string[] args)
        {
            string sessionId = null;

            try
            {
                sessionId = ParseSessionId(args);
                log.InfoFormat("SessionId: {0}", sessionId);
                await StartSessionInRoot(sessionId);
            }
            catch (Exception exp)
            {
                log.Error("Error caught", exp);
#if DEBUG
                Console.ReadLine();
#endif
            }
        }

        private static string ParseSessionId(string[] args)
        {
            string sidParam = args[0];
            string sidBase64 = sidParam.Substring(sidParam.IndexOf(':') + 1);
            string sessionId = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(sidBase64));
            return sessionId;
        }

        private static Task StartSessionInRoot(string sessionId)
        {
            var handler = new HttpClientHandler { UseProxy = false };
            var httpClient = new HttpClient(handler) { BaseAddress = new Uri("https://127.0.0.1:38888") };
            var data = new MultipartFormDataContent
            {
                { new StringContent(sessionId), "sessionId" },
                { new StringContent(Environment.UserName), "childName" }
            };

            return EnsureSuccess(httpClient.PostAsync("/session/start", data));
        }

        private static async Task EnsureSuccess(Task<HttpResponseMessage> httpRequestTask)
        {
            HttpResponseMessage response;

            try
            {
                response = await httpRequestTask;
            }
            catch (Exception ex)
            {
                log.Error("Communication with Root failed", ex);
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                string responseText = await response.Content.ReadAsStringAsync();
                log.ErrorFormat("Root returned fault: Http status code: {0}, Response text: {1}",
                    response.StatusCode, responseText);
            }
        }
    }
}
