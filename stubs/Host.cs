/*
 * Stand-in for the host that loads this agent, which is not to be had: its agent base, the
 * callback that takes the agent's reports, the types of its results and the request helper. The
 * host's ResourceStrings hides the agent's strings; this one decodes nothing and names the id.
 */
using System;
using System.IO;
using System.Net;

namespace Fendavel.MInfraIS2
{
    public interface IAgentBaseMainProtected<TCallback>
    {
        String GetShortSessionID();

        TCallback GetCallbackInstance();

        void SetCapabilities(int capabilities);

        void SetAbortTimeout(int milliseconds);
    }

    public interface IAgentHttpCallback
    {
        void ReportDevice(IPAddress address, String name, String manufacturer, String model, Boolean detected, Boolean completed);

        void ReportStatus(String message, Boolean detected, Boolean completed);

        void ReportDetails(String name, String details, Boolean detected, Boolean completed);
    }

    /// <summary>
    /// The agent base and callback of one session: writes each report as one line.
    /// </summary>
    public sealed class AgentHost : IAgentBaseMainProtected<IAgentHttpCallback>, IAgentHttpCallback
    {
        private readonly TextWriter _writer;
        private readonly String _sessionId = Guid.NewGuid().ToString("N").Substring(0, 8);

        public AgentHost(TextWriter writer)
        {
            _writer = writer;
        }

        public String GetShortSessionID() { return _sessionId; }

        public IAgentHttpCallback GetCallbackInstance() { return this; }

        public void SetCapabilities(int capabilities) { }

        public void SetAbortTimeout(int milliseconds) { }

        public void ReportDevice(IPAddress address, String name, String manufacturer, String model, Boolean detected, Boolean completed)
        {
            _writer.WriteLine($"Device {address}: {name}, {manufacturer}, {model}; detected {detected}, completed {completed}");
        }

        public void ReportStatus(String message, Boolean detected, Boolean completed)
        {
            _writer.WriteLine($"Status: {message}; detected {detected}, completed {completed}");
        }

        public void ReportDetails(String name, String details, Boolean detected, Boolean completed)
        {
            _writer.WriteLine($"Details {name}: {details}; detected {detected}, completed {completed}");
        }
    }
}

namespace Fendavel.MInfraIS2.Info
{
    public enum HTTPDeviceType { Unknown, Router, Printer, Camera }

    public enum HTTPSpecialDetectType { Logo }
}

namespace Fendavel.MInfraIS2.Http
{
    public sealed class HttpReqResult
    {
        public String Url { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public String Server { get; set; }
    }

    public sealed class MainPageResult
    {
        public Info.HTTPDeviceType DeviceType { get; set; }

        public String Name { get; set; }

        public String Manufacturer { get; set; }

        public String Model { get; set; }

        public String Version { get; set; }
    }

    public sealed class HTTPSpecialDevice
    {
        public String Name { get; set; }
    }

    public static class HttpRequestHelper
    {
        public interface IHttpRequestCallback
        {
            void OnAddressResolved(IPAddress address);

            void OnRequestCompleted(HttpReqResult result);

            void OnResponseReceived(HttpWebResponse response);
        }

        /// <summary>
        /// Sends one GET without following redirects; an error status is an answer too. Throws
        /// where no answer comes.
        /// </summary>
        public static void Get(String url, String userAgent, String hostHeader, int timeout, IHttpRequestCallback callback)
        {
            var uri = new Uri(url);
            callback.OnAddressResolved(Dns.GetHostAddresses(uri.DnsSafeHost)[0]);
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.UserAgent = userAgent;
            request.Timeout = timeout;
            if (hostHeader != null)
                request.Host = hostHeader;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exception) when (exception.Response != null)
            {
                response = (HttpWebResponse)exception.Response;
            }
            using (response)
            {
                callback.OnResponseReceived(response);
                callback.OnRequestCompleted(new HttpReqResult { Url = url, StatusCode = response.StatusCode, Server = response.Headers["Server"] });
            }
        }
    }
}

namespace Fendavel.Utils
{
    public static class ResourceStrings
    {
        /// <summary>
        /// The host's hidden string of this id; here only a placeholder that names the id.
        /// </summary>
        public static String bn(int id) { return "#" + id; }
    }
}
