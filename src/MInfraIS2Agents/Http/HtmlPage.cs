/*
 * Holds the parts of a fetched web page and names the stages of the two scans that run over HTTP.
 * HtmlPage is a plain holder whose lists stay null until they are assigned. Each scan step binds
 * itself to one of the enum values.
 */
using System.Collections.Generic;

namespace MInfraIS2Agents.Http
{
    public sealed class HtmlPage
    {
        private string _sTitle;
        private string _sHead;
        private string _sBody;
        private List<string> _aScripts;
        private List<string> _aMetaTags;

        public HtmlPage()
        {
        }

        public string Title { get { return _sTitle; } set { _sTitle = value; } }

        public string Head { get { return _sHead; } set { _sHead = value; } }

        public string Body { get { return _sBody; } set { _sBody = value; } }

        public List<string> Scripts { get { return _aScripts; } set { _aScripts = value; } }

        public List<string> MetaTags { get { return _aMetaTags; } set { _aMetaTags = value; } }
    }
    
    internal enum HttpState
    {
        StartScanning,
        StartRequest,
        AllowRedirect,
        Port8080,
        RelativeUri,
        AbsoluteUri,
        EndScanning
    }

    /// <summary>
    /// Stages of the separate special-device check, which has one working stage between its start
    /// and its end.
    /// </summary>
    internal enum SpecialDeviceDetectionState
    {
        StartScanning,
        Identify,
        EndScanning
    }
}
