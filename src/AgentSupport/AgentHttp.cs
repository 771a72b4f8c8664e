/*
 * Wires a per-host HTTP scan together. HttpAgentWorker takes its session id, callback and settings
 * from the hosting agent base, and it holds the shared page result and special-device record. Scan
 * controllers derive from AgentStateBase, which serves both as the session context (current state,
 * URL, headers, completion event) and as the request callback. Each step class binds one state
 * value to its controller. Results come back through observer interfaces that all extend
 * IHttpRequestObserver. Shared results are created lazily under one lock and cleared on disposal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Fendavel.MInfraIS2;
using Fendavel.MInfraIS2.Http;
using Fendavel.MInfraIS2.Info;
using Fendavel.Utils;
using MInfraIS2Agents.Http;

namespace AgentSupport
{
    /// <summary>
    /// Passes the controller to the base together with the RelativeUri state it handles. It also
    /// keeps a typed reference, so it can reach HttpScanController members that the base type
    /// lacks.
    /// </summary>
    internal sealed class RelativeUriStep : StateHandler<AgentStateBase<HttpState>, HttpState>
    {
        private HttpScanController _scanController;

        internal RelativeUriStep(HttpScanController controller)
            : base(controller, HttpState.RelativeUri)
        {
            _scanController = controller;
        }

        internal override void Handle()
        {
            String link = _scanController.PageLink;
            if (link != null && Uri.TryCreate(link, UriKind.Relative, out _))
                _scanController.Follow(State, new Uri(new Uri(Context.RequestUrl), link).ToString());
        }
    }

    /// <summary>
    /// Follows the same pattern as the relative-link step, but is bound to the AllowRedirect state.
    /// </summary>
    internal sealed class AllowRedirectStep : StateHandler<AgentStateBase<HttpState>, HttpState>
    {
        private HttpScanController _scanController;

        internal AllowRedirectStep(HttpScanController controller)
            : base(controller, HttpState.AllowRedirect)
        {
            _scanController = controller;
        }

        internal override void Handle()
        {
            if (Context.LastLocation != null)
                _scanController.Follow(State, new Uri(new Uri(Context.RequestUrl), Context.LastLocation).ToString());
        }
    }

    /// <summary>
    /// Bound to the AbsoluteUri state; the controller is stored twice, once in the base and once
    /// with its concrete type.
    /// </summary>
    internal sealed class AbsoluteUriStep : StateHandler<AgentStateBase<HttpState>, HttpState>
    {
        private HttpScanController _scanController;

        internal AbsoluteUriStep(HttpScanController controller)
            : base(controller, HttpState.AbsoluteUri)
        {
            _scanController = controller;
        }

        /// <summary>
        /// Asks the scanned address, not whatever the link's host name resolves to, for the link's
        /// path, with the link's host name as the Host header.
        /// </summary>
        internal override void Handle()
        {
            String link = _scanController.PageLink;
            if (link == null || Uri.TryCreate(link, UriKind.Relative, out _))
                return;
            Uri uri = new Uri(link);
            Context.SetHostName(uri.Host);
            _scanController.Follow(State, "http://" + Context.ServerAddress + uri.PathAndQuery);
        }
    }

    /// <summary>
    /// Holds a scan state object only through its session-context view. The assignment in the
    /// constructor is an implicit conversion, since AgentStateBase implements IHttpSessionContext.
    /// </summary>
    internal sealed class StateRelay : IDeviceTypeDetector
    {
        private IHttpSessionContext<HttpState> _sessionContext;

        internal StateRelay(AgentStateBase<HttpState> state)
        {
            _sessionContext = state;
        }

        public HTTPDeviceType DetectDeviceType(HttpState state, String content, out HtmlPage page) { return DetectDeviceTypeAndPage(state, content, out page); }

        /// <summary>
        /// Splits the page into its parts and names the first device type that stands, in any case,
        /// in its title or a meta tag.
        /// </summary>
        public HTTPDeviceType DetectDeviceTypeAndPage(HttpState state, String content, out HtmlPage page)
        {
            content = content ?? "";
            page = new HtmlPage
            {
                Title = Find(content, "<title[^>]*>(.*?)</title>").FirstOrDefault(),
                Head = Find(content, "<head[^>]*>(.*?)</head>").FirstOrDefault(),
                Body = Find(content, "<body[^>]*>(.*?)</body>").FirstOrDefault(),
                Scripts = Find(content, "<script[^>]*>(.*?)</script>"),
                MetaTags = Find(content, "<meta[^>]*>")
            };
            String text = page.Title + " " + String.Join(" ", page.MetaTags);
            return Enum.GetValues<HTTPDeviceType>().FirstOrDefault(type => type != HTTPDeviceType.Unknown && text.Contains(type.ToString(), StringComparison.OrdinalIgnoreCase));
        }

        public HTTPDeviceType ClassifyDeviceType(HttpState state, String content) { return DetectDeviceTypeAndPage(state, content, out _); }

        public HTTPDeviceType ResolveDeviceType(HttpState state, String content) { return DetectDeviceTypeAndPage(state, content, out _); }

        /// <summary>
        /// Each match's last group, or the whole match where the pattern has no group.
        /// </summary>
        private static List<String> Find(String content, String pattern)
        {
            return Regex.Matches(content, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline).Select(match => match.Groups[match.Groups.Count - 1].Value).ToList();
        }
    }

    /// <summary>
    /// Handles the Identify state of the special-device check. The base call only compiles if
    /// SpecialDeviceDetector is an AgentStateBase over SpecialDeviceDetectionState.
    /// </summary>
    internal sealed class SpecialDeviceIdentifyStep : StateHandler<AgentStateBase<SpecialDeviceDetectionState>, SpecialDeviceDetectionState>
    {
        private const string LogoResourcePath = "/logo.res";
        private const string SpeedportLteName = "Speedport LTE";
        private SpecialDeviceDetector _detector;

        internal SpecialDeviceIdentifyStep(SpecialDeviceDetector detector)
            : base(detector, SpecialDeviceDetectionState.Identify)
        {
            _detector = detector;
        }

        internal override void Handle()
        {
            Context.RequestUrl = "http://" + Context.ServerAddress + LogoResourcePath;
            if (Context.SendRequest(Context) && Context.LastResult.StatusCode == HttpStatusCode.OK)
                _detector.SpecialObserver.OnSpecialDeviceDetected(HTTPSpecialDetectType.Logo, Context.LastResult, new HTTPSpecialDevice { Name = SpeedportLteName });
        }
    }

    /// <summary>
    /// Runs the special-device check for one address.
    /// </summary>
    internal sealed class SpecialDeviceDetector : AgentStateBase<SpecialDeviceDetectionState>, IAddressStateHandler<SpecialDeviceDetectionState>
    {
        internal SpecialDeviceDetector(ISpecialDeviceObserver observer)
            : base(observer)
        {
            SpecialObserver = observer;
        }

        internal ISpecialDeviceObserver SpecialObserver { get; }

        public void HandleAddress(IPAddress address)
        {
            ServerAddress = address;
            CurrentState = SpecialDeviceDetectionState.Identify;
            new SpecialDeviceIdentifyStep(this).Handle();
            CurrentState = SpecialDeviceDetectionState.EndScanning;
            CompletionEvent.Set();
        }
    }

    /// <summary>
    /// Hands the request callback to HttpCallbackWrapper and adds the agent callback interface on
    /// top of it.
    /// </summary>
    internal sealed class HttpCallbackAdapter : HttpCallbackWrapper, IHttpAgentCallbacks
    {
        internal HttpCallbackAdapter(HttpRequestHelper.IHttpRequestCallback callback)
            : base(callback)
        {
        }

        public HttpRequestHelper.IHttpRequestCallback HostState { get { return Callback; } }

        public String ReadBody(Stream stream) { return new StreamReader(stream).ReadToEnd(); }

        public void ReportDevice(IPAddress address, String name, String manufacturer, String model, Boolean detected, Boolean completed) { Debug.WriteLine("Device " + address + ": " + name); }

        public void ReportStatus(String message, Boolean detected, Boolean completed) { Debug.WriteLine("Status: " + message); }

        public void ReportDetails(String name, String details, Boolean detected, Boolean completed) { Debug.WriteLine("Details " + name + ": " + details); }
    }

    /// <summary>
    /// Runs the HTTP stage sequence for one address; the observer given to the constructor is
    /// passed on to AgentStateBase.
    /// </summary>
    internal sealed class HttpScanController : AgentStateBase<HttpState>, IAddressStateHandler<HttpState>, IDisposable
    {
        private StateRelay _stateRelay;
        private HttpCallbackAdapter _callbackAdapter;

        internal HttpScanController(IHttpRequestObserver observer)
            : base(observer)
        {
            ResultObserver = observer as IDeviceResultObserver;
        }

        private IDeviceResultObserver ResultObserver { get; }

        /// <summary>
        /// Where the last page sends a browser on, by a meta refresh or a script; null where it does not.
        /// </summary>
        internal String PageLink { get; private set; }

        /// <summary>
        /// Runs the stages in the order of HttpState and hands the last page's device, or the lack
        /// of any answer, to the observer.
        /// </summary>
        public void HandleAddress(IPAddress address)
        {
            DeviceDetector = _stateRelay = new StateRelay(this);
            _callbackAdapter = new HttpCallbackAdapter(this);
            Follow(HttpState.StartRequest, "http://" + address + "/");
            new AllowRedirectStep(this).Handle();
            if (LastResult == null)
                Follow(HttpState.Port8080, "http://" + address + ":8080/");
            new RelativeUriStep(this).Handle();
            new AbsoluteUriStep(this).Handle();
            CurrentState = HttpState.EndScanning;
            if (LastResult == null)
                Observer?.OnFailed(0, "No answer from " + address);
            else
            {
                HTTPDeviceType type = DeviceDetector.DetectDeviceType(CurrentState, LastContent, out HtmlPage page);
                String[] product = (LastResult.Server ?? "").Split(' ', ',')[0].Split('/');
                ResultObserver.OnDeviceIdentified(type, LastResult, page.Title, null, product[0], product.Length > 1 ? product[1] : null);
            }
            CompletionEvent.Set();
        }

        internal void Follow(HttpState state, String url)
        {
            CurrentState = state;
            RequestUrl = url;
            SendRequest(_callbackAdapter);
            Match link = Regex.Match(LastContent ?? "", @"(?:url=|location(?:\.href)?\s*=\s*)['""]?([^'""\s>;]+)", RegexOptions.IgnoreCase);
            PageLink = link.Success ? link.Groups[1].Value : null;
        }
    }

    internal sealed partial class HttpAgentWorker : IHttpRequestObserver, ISpecialDeviceObserver, IDeviceResultObserver, IDisposable
    {
        /// <summary>
        /// The two device observer interfaces extend IHttpRequestObserver, so one OnResultReady and
        /// one OnFailed serve all three interfaces.
        /// </summary>
        private IAgentBaseMainProtected<IAgentHttpCallback> _agentBase;
        private IAgentHttpCallback _callback;
        private Thread _workerThread;
        /// <summary>
        /// One handler runs the page scan and the other runs the special-device check.
        /// </summary>
        private IAddressStateHandler<HttpState> _httpStateHandler;
        private IAddressStateHandler<SpecialDeviceDetectionState> _specialDeviceHandler;
        private String _sessionId;
        private MainPageResult _mainPageResult;
        /// <summary>
        /// Volatile, so a write on one thread is seen by readers on another thread without taking a
        /// lock; the same holds for _disposing.
        /// </summary>
        private volatile bool _completed;
        private HTTPSpecialDevice _specialDevice;
        private volatile bool _disposing;
        private ManualResetEvent _doneEvent;
        private HttpReqResult _lastResult;
        /// <summary>
        /// _syncRoot guards the page result and special-device fields; _threadLock is a separate
        /// lock object.
        /// </summary>
        private Object _syncRoot = new Object();
        private Object _threadLock = new Object();

        /// <summary>
        /// Never returns null. The first read after a null assignment creates a new MainPageResult
        /// inside the lock, so two threads racing on that read share one instance.
        /// </summary>
        private MainPageResult PageResult
        {
            get
            {
                lock (_syncRoot)
                {
                    if (_mainPageResult == null)
                        _mainPageResult = new MainPageResult();
                    return _mainPageResult;
                }
            }
            set
            {
                lock (_syncRoot)
                    _mainPageResult = value;
            }
        }

        /// <summary>
        /// Created lazily under the same lock, in the same way as PageResult.
        /// </summary>
        private HTTPSpecialDevice SpecialDevice
        {
            get
            {
                lock (_syncRoot)
                {
                    if (_specialDevice == null)
                        _specialDevice = new HTTPSpecialDevice();
                    return _specialDevice;
                }
            }
            set
            {
                lock (_syncRoot)
                    _specialDevice = value;
            }
        }

        /// <summary>
        /// Reads the session id and callback once from the agent base, so both stay fixed for the
        /// worker's life. The null assignments go through the setters, so the first read of either
        /// result creates it fresh.
        /// </summary>
        internal HttpAgentWorker(IAgentBaseMainProtected<IAgentHttpCallback> agentBase)
        {
            _agentBase = agentBase;
            _sessionId = _agentBase.GetShortSessionID();
            _callback = _agentBase.GetCallbackInstance();
            PageResult = null;
            SpecialDevice = null;
            _completed = false;
            _agentBase.SetCapabilities(0);
            _agentBase.SetAbortTimeout(500);
        }

        public void Dispose()
        {
            // Volatile flag set before the thread is stopped, so any thread that reads it
            // afterwards sees the new value.
            _disposing = true;
            StopWorkerThread();
            // The fields are cleared directly and then again through the locked setters. After
            // this, a read of PageResult or SpecialDevice builds a new empty object rather than
            // returning null.
            _mainPageResult = null;
            _specialDevice = null;
            _callback = null;
            _agentBase = null;
            PageResult = null;
            SpecialDevice = null;
            _completed = false;
        }
    }

    internal interface IDeviceResultObserver : IHttpRequestObserver
    {
        void OnDeviceIdentified(HTTPDeviceType deviceType, HttpReqResult result, string name, string manufacturer, string model, string version);
    }

    internal interface ISpecialDeviceObserver : IHttpRequestObserver
    {
        void OnSpecialDeviceDetected(HTTPSpecialDetectType detectType, HttpReqResult result, HTTPSpecialDevice device);
    }

    internal interface IDeviceTypeDetector
    {
        HTTPDeviceType DetectDeviceType(HttpState state, String content, out HtmlPage page);

        HTTPDeviceType DetectDeviceTypeAndPage(HttpState state, String content, out HtmlPage page);

        HTTPDeviceType ClassifyDeviceType(HttpState state, String content);
        
        HTTPDeviceType ResolveDeviceType(HttpState state, String content);
    }

    /// <summary>
    /// The type parameter only separates handlers by scan kind, because HandleAddress takes just
    /// the address.
    /// </summary>
    internal interface IAddressStateHandler<TState> : IDisposable
    {
        void HandleAddress(IPAddress address);
    }

    internal interface IHttpRequestObserver
    {
        void OnResultReady(HttpReqResult result);

        void OnFailed(HttpStatusCode statusCode, String message);
    }

    internal interface IHttpEventSink
    {
        void OnAddressResolved(IPAddress address);

        void OnRequestCompleted(HttpReqResult result);

        void OnResponseReceived(HttpWebResponse response);
    }

    internal interface IHttpAgentCallbacks
    {
        void ReportDevice(IPAddress address, String name, String manufacturer, String model, Boolean detected, Boolean completed);

        void ReportStatus(String message, Boolean detected, Boolean completed);

        void ReportDetails(String name, String details, Boolean detected, Boolean completed);
        
        HttpRequestHelper.IHttpRequestCallback HostState { get; }

        String ReadBody(Stream stream);
    }

    /// <summary>
    /// Carries the state one scan keeps between its steps: current stage, request URL and headers,
    /// target address, detector and completion event. AgentStateBase implements it, so a scan
    /// controller is its own context.
    /// </summary>
    internal interface IHttpSessionContext<TState>
    {
        ManualResetEvent CompletionEvent { get; }

        IPAddress ServerAddress { get; }

        IDeviceTypeDetector DeviceDetector { get; }

        TState CurrentState { get; set; }

        String RequestUrl { get; set; }

        String UserAgent { get; set; }

        String HostHeader { get; set; }

        void SetHostName(String hostName);

        String ReadResponseText(Stream stream);

        string ExtractHeader(string headerName, HttpWebResponse response);

        void RecordResult(HttpReqResult result);
    }

    internal abstract partial class AgentStateBase<TState> : IHttpSessionContext<TState>, HttpRequestHelper.IHttpRequestCallback, IDisposable
    {
        /// <summary>
        /// Builds one debug line from two resource strings placed around the context, followed by a
        /// newline and the exception. Through string concatenation the exception becomes
        /// Exception.ToString, which includes type, message and stack trace. The context must not
        /// be null, because ToString is called on it.
        /// </summary>
        private void LogException(Exception exception, string context)
        {
            WriteDebugLine(ResourceStrings.bn(576) + context.ToString() + ResourceStrings.bn(603) + Environment.NewLine + exception);
        }
    }
}
