/*
 * Each test starts the worker against a local HttpListener that serves a fixed table of pages,
 * then checks the lines the AgentHost writes. Scan pairs host-and-path keys with page texts and
 * waits for the scan to complete before returning the output. The last two tests check a scan that
 * gets no answer and one that is disposed early.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using AgentSupport;
using Fendavel.MInfraIS2;
using Fendavel.MInfraIS2.Info;
using MInfraIS2Agents.Http;
using Xunit;

public class AgentTests
{
    /// <summary>
    /// Serves pages[i + 1] for the host and path pages[i] on the prefix, scans the address through
    /// the worker and returns the host's lines. A page that starts with '/' redirects there.
    /// </summary>
    private static String Scan(String prefix, String address, params String[] pages)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // This loop runs until disposing the listener makes GetContextAsync throw, which ends the
        // discarded task.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                int index = Array.IndexOf(pages, context.Request.Url.Host + context.Request.Url.AbsolutePath);
                String page = index < 0 ? null : pages[index + 1];
                // An unmatched key gets 404. A page with a leading '/' gets 302 with that path as
                // Location. Any other page gets 200 with the page as body.
                context.Response.StatusCode = page == null ? 404 : page.StartsWith('/') ? 302 : 200;
                if (page?.StartsWith('/') == true)
                    context.Response.RedirectLocation = page;
                else if (page != null)
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(page));
                context.Response.Close();
            }
        });
        var writer = new StringWriter();
        var worker = new HttpAgentWorker(new AgentHost(writer));
        worker.Start(IPAddress.Parse(address));
        // This is true only when the worker thread both ended and reached its completed report
        // within the time.
        Assert.True(worker.WaitForCompletion(30000));
        return writer.ToString();
    }

    [Fact]
    public void ScanFollowsMetaRefreshAndReportsThePrinter()
    {
        String lines = Scan("http://127.0.0.2:80/", "127.0.0.2",
            "127.0.0.2/", "<meta http-equiv=\"refresh\" content=\"0; url=/printer.html\">",
            "127.0.0.2/printer.html", "<title>Office Printer</title>");
        Assert.Contains("Details Office Printer: Printer ", lines);
        Assert.Single(lines.Split('\n'), line => line.StartsWith("Device 127.0.0.2: Office Printer,") && line.EndsWith("detected True, completed True"));
    }

    [Theory]
    [InlineData("Camera", "http://127.0.0.3:80/", "127.0.0.3", "127.0.0.3/", "/home", "127.0.0.3/home", "<title>Camera</title>")]
    [InlineData("Router", "http://127.0.0.3:8080/", "127.0.0.3", "127.0.0.3/", "<title>Router</title>")]
    [InlineData("Printer", "http://+:80/", "127.0.0.3", "127.0.0.3/", "<script>location.href = 'http://some.name/x'</script>", "some.name/x", "<title>Printer</title>")]
    public void ScanFollowsRedirectPort8080AndAbsoluteLink(String expected, String prefix, String address, params String[] pages)
    {
        Assert.Contains($"Details {expected}: {expected} ", Scan(prefix, address, pages));
    }

    [Theory]
    [InlineData("<title>Office Printer</title>", HTTPDeviceType.Printer)]
    [InlineData("<meta name=\"description\" content=\"IP CAMERA\">", HTTPDeviceType.Camera)]
    [InlineData("<body>Router</body>", HTTPDeviceType.Unknown)]
    [InlineData(null, HTTPDeviceType.Unknown)]
    public void DeviceTypeStandsInTitleOrMetaTag(String content, HTTPDeviceType expected)
    {
        // A controller without a worker is enough to call DetectDeviceType directly. Text in the
        // body alone, or no content, should give Unknown.
        Assert.Equal(expected, new StateRelay(new HttpScanController(null)).DetectDeviceType(HttpState.EndScanning, content, out _));
    }

    [Theory]
    [InlineData(true, "Speedport LTE")]
    [InlineData(false, "Home")]
    public void SpecialDeviceIsFoundByItsLogo(Boolean logo, String name)
    {
        // Without the logo, the empty key never matches a request, so logo.res answers 404 and the
        // name stays the page title.
        String lines = Scan("http://127.0.0.4:80/", "127.0.0.4", "127.0.0.4/", "<title>Home</title>", logo ? "127.0.0.4/logo.res" : "", "logo");
        Assert.Equal(logo, lines.Contains("Details Speedport LTE: Logo;"));
        Assert.Contains($"Device 127.0.0.4: {name},", lines);
    }

    [Fact]
    public void NoAnswerIsReportedAndNotDetected()
    {
        // No page is served on the ports scanned, so no result is recorded and the device is
        // reported as not detected.
        String lines = Scan("http://127.0.0.5:81/", "127.0.0.5");
        Assert.Contains("Status: No answer from 127.0.0.5;", lines);
        Assert.Contains("Device 127.0.0.5: , , ; detected False, completed True", lines);
    }

    [Fact]
    public void DisposedScanReportsNothing()
    {
        var writer = new StringWriter();
        var worker = new HttpAgentWorker(new AgentHost(writer));
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add("http://127.0.0.6:80/");
            listener.Start();
            // The listener is started but never read, so the request stays unanswered while the
            // worker is disposed.
            worker.Start(IPAddress.Parse("127.0.0.6"));
            worker.Dispose();
        }
        // The worker thread skips its report once disposing, so completion stays false and nothing
        // is written.
        Assert.False(worker.WaitForCompletion(20000));
        Assert.Equal("", writer.ToString());
    }
}
