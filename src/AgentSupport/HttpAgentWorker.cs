/*
 * The part of HttpAgentWorker that runs the scan of one address on a thread of its own, takes the
 * results from the two handlers and reports them to the host.
 */
using System;
using System.Net;
using System.Threading;
using Fendavel.MInfraIS2.Http;
using Fendavel.MInfraIS2.Info;

namespace AgentSupport
{
    internal sealed partial class HttpAgentWorker
    {
        /// <summary>
        /// Runs the page scan, then the special-device check, and reports the device once, completed.
        /// </summary>
        internal void Start(IPAddress address)
        {
            lock (_threadLock)
            {
                _doneEvent = new ManualResetEvent(false);
                _httpStateHandler = new HttpScanController(this);
                _specialDeviceHandler = new SpecialDeviceDetector(this);
                _workerThread = new Thread(() =>
                {
                    try
                    {
                        _httpStateHandler.HandleAddress(address);
                        _specialDeviceHandler.HandleAddress(address);
                        if (!_disposing)
                        {
                            _callback?.ReportDevice(address, PageResult.Name, PageResult.Manufacturer, PageResult.Model, _lastResult != null, true);
                            _completed = true;
                        }
                    }
                    finally
                    {
                        _doneEvent.Set();
                    }
                }) { IsBackground = true };
                _workerThread.Start();
            }
        }

        /// <summary>
        /// True when the scan has completed within the time given.
        /// </summary>
        internal Boolean WaitForCompletion(int milliseconds)
        {
            return _doneEvent.WaitOne(milliseconds) && _completed;
        }

        /// <summary>
        /// Waits the abort timeout for the thread, then disposes both handlers.
        /// </summary>
        private void StopWorkerThread()
        {
            lock (_threadLock)
            {
                _workerThread?.Join(500);
                _httpStateHandler?.Dispose();
                _specialDeviceHandler?.Dispose();
            }
        }

        public void OnResultReady(HttpReqResult result) { _lastResult = result; }

        public void OnFailed(HttpStatusCode statusCode, String message) { _callback?.ReportStatus(message, false, false); }

        public void OnDeviceIdentified(HTTPDeviceType deviceType, HttpReqResult result, string name, string manufacturer, string model, string version)
        {
            PageResult = new MainPageResult { DeviceType = deviceType, Name = name, Manufacturer = manufacturer, Model = model, Version = version };
            _callback?.ReportDetails(name, deviceType + " " + model + " " + version, true, false);
        }

        public void OnSpecialDeviceDetected(HTTPSpecialDetectType detectType, HttpReqResult result, HTTPSpecialDevice device)
        {
            SpecialDevice = device;
            PageResult.Name = device.Name;
            _callback?.ReportDetails(device.Name, detectType.ToString(), true, false);
        }
    }
}
