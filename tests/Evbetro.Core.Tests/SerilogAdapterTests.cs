/*
 * Checks SerilogAdapter's level filter and two of its targets: a rolling log file under the
 * program folder and a Grafana Loki push endpoint. The file test reads the written log back. The
 * Loki test stands up a local HTTP listener on a free port and inspects the first request the
 * adapter sends.
 */
using System.Net;
using System.Net.Sockets;
using Evbetro.Core.Adapters;
using Evbetro.Core.Settings;
using Serilog.Sinks.Grafana.Loki;
using Xunit;

namespace Evbetro.Core.Tests;

public class SerilogAdapterTests
{
    private static string ReadShared(string path)
    {
        // FileShare.ReadWrite lets the file be opened while the logger still holds it open for
        // writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void FileTarget_GetsMessagesAtOrAboveTheMinimum_AndDropsLowerOnes()
    {
        // A fresh Guid in the name makes this run's file the only match for the search below, so
        // Single does not trip over older logs.
        var name = $"logs/core-test-{Guid.NewGuid():N}.log";
        var log = new SerilogAdapter(Common.LogLevels.Warning,
            new Dictionary<Common.LogTargets, object> { [Common.LogTargets.FileLogger] = name });

        log.WriteInformation("info line dropped");
        log.WriteWarning("warning line kept");
        log.WriteError("error line kept", new InvalidOperationException("boom"));

        // The daily roll puts the date before the extension, under the program's own folder.
        var dir = Path.Combine(AppContext.BaseDirectory, "logs");
        var file = Directory.GetFiles(dir, Path.GetFileNameWithoutExtension(name) + "*.log").Single();
        var text = ReadShared(file);
        Assert.Contains("[WRN] warning line kept", text);
        Assert.Contains("[ERR] error line kept", text);
        Assert.Contains("InvalidOperationException: boom", text);
        Assert.DoesNotContain("info line dropped", text);
    }

    [Fact]
    public async Task LokiTarget_PushesToTheGivenHost()
    {
        // Binding to port 0 makes the OS pick a free port. The probe is then stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        var log = new SerilogAdapter(Common.LogLevels.Information, new Dictionary<Common.LogTargets, object>
        {
            [Common.LogTargets.GrafanaLoki] = new GrafanaLoki
            {
                HostURL = $"http://127.0.0.1:{port}",
                Labels = { new LokiLabel { Key = "app", Value = "core-tests" } },
            }
        });
        log.WriteDebug("debug not pushed");
        log.WriteInformation("pushed to loki");

        var pending = listener.GetContextAsync();
        // The request must arrive within 20 seconds. WhenAny returns whichever task finishes
        // first, and Assert.Same fails if that task is the delay.
        Assert.Same(pending, await Task.WhenAny(pending, Task.Delay(TimeSpan.FromSeconds(20))));
        var context = pending.Result;
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        // Answering with 204, a success status, and closing the response ends the exchange for the
        // sink.
        context.Response.StatusCode = 204;
        context.Response.Close();

        Assert.Equal("/loki/api/v1/push", context.Request.Url!.AbsolutePath);
        Assert.Contains("pushed to loki", body);
        Assert.Contains("core-tests", body);
        // The debug line is below the Information minimum, so it must be absent from the pushed
        // body.
        Assert.DoesNotContain("debug not pushed", body);
    }
}
