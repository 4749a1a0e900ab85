/*
 * Serves a new temporary folder over HTTP on a free loopback port by running python3's http.server
 * module as a child process. The constructor returns only once that port accepts connections, and
 * Dispose kills the process and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TimeInstaller.Tests;

// The stand-in for the download host: Python's static HTTP server over a folder, on a free loopback port.
public sealed class DownloadHost : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "time_downloads_" + Guid.NewGuid().ToString("N"));
    public readonly string Url;
    readonly Process server;

    public DownloadHost()
    {
        Directory.CreateDirectory(Root);
        // Port 0 makes the system pick an unused port; the listener is stopped so the Python
        // server can bind that number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{Root}\"")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
        server.BeginErrorReadLine();
        server.BeginOutputReadLine();
        // Retries every 100 ms and returns on the first successful connect; after 20 seconds the
        // filter stops catching, so the SocketException escapes.
        for (var end = DateTime.Now.AddSeconds(20); ; Thread.Sleep(100))
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (DateTime.Now < end) { }
        }
    }

    public void Dispose()
    {
        server.Kill();
        Directory.Delete(Root, true);
    }
}
