/*
 * The base of the scan steps, the wrapper that passes request events on, and the part of
 * AgentStateBase that holds the session context and takes the request events.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Fendavel.MInfraIS2.Http;

namespace AgentSupport
{
    /// <summary>
    /// One step of a scan: the context it works on and the state it handles.
    /// </summary>
    internal abstract class StateHandler<TContext, TState>
    {
        protected StateHandler(TContext context, TState state)
        {
            Context = context;
            State = state;
        }

        protected TContext Context { get; }

        protected TState State { get; }

        internal abstract void Handle();
    }

    /// <summary>
    /// Passes each request event on to the wrapped callback.
    /// </summary>
    internal class HttpCallbackWrapper : HttpRequestHelper.IHttpRequestCallback
    {
        internal HttpCallbackWrapper(HttpRequestHelper.IHttpRequestCallback callback)
        {
            Callback = callback;
        }

        protected HttpRequestHelper.IHttpRequestCallback Callback { get; }

        public void OnAddressResolved(IPAddress address) { Callback.OnAddressResolved(address); }

        public void OnRequestCompleted(HttpReqResult result) { Callback.OnRequestCompleted(result); }

        public void OnResponseReceived(HttpWebResponse response) { Callback.OnResponseReceived(response); }
    }

    internal abstract partial class AgentStateBase<TState>
    {
        protected AgentStateBase(IHttpRequestObserver observer)
        {
            Observer = observer;
        }

        /// <summary>
        /// Dropped on disposal: a request still running then reports to nobody.
        /// </summary>
        protected IHttpRequestObserver Observer { get; private set; }

        /// <summary>
        /// The result, body and Location header of the last request; null where it had no answer.
        /// </summary>
        internal HttpReqResult LastResult { get; private set; }

        internal String LastContent { get; private set; }

        internal String LastLocation { get; private set; }

        public ManualResetEvent CompletionEvent { get; } = new ManualResetEvent(false);

        public IPAddress ServerAddress { get; protected set; }

        public IDeviceTypeDetector DeviceDetector { get; protected set; }

        public TState CurrentState { get; set; }

        public String RequestUrl { get; set; }

        public String UserAgent { get; set; }

        public String HostHeader { get; set; }

        public void SetHostName(String hostName) { HostHeader = hostName; }

        public String ReadResponseText(Stream stream) { return new StreamReader(stream).ReadToEnd(); }

        public string ExtractHeader(string headerName, HttpWebResponse response) { return response.Headers[headerName]; }

        public void RecordResult(HttpReqResult result)
        {
            LastResult = result;
            Observer?.OnResultReady(result);
        }

        public void OnAddressResolved(IPAddress address) { ServerAddress = address; }

        public void OnRequestCompleted(HttpReqResult result) { RecordResult(result); }

        public void OnResponseReceived(HttpWebResponse response)
        {
            LastLocation = ExtractHeader("Location", response);
            LastContent = ReadResponseText(response.GetResponseStream());
        }

        /// <summary>
        /// GETs RequestUrl, with its events going to the callback; true when an answer came.
        /// </summary>
        internal Boolean SendRequest(HttpRequestHelper.IHttpRequestCallback callback)
        {
            LastResult = null;
            LastContent = null;
            LastLocation = null;
            try
            {
                HttpRequestHelper.Get(RequestUrl, UserAgent, HostHeader, 5000, callback);
            }
            catch (Exception exception)
            {
                LogException(exception, RequestUrl);
            }
            return LastResult != null;
        }

        private void WriteDebugLine(String line) { Debug.WriteLine(line); }

        public void Dispose() { Observer = null; }
    }
}
