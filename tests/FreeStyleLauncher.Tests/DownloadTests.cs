/*
 * Checks that the internal Download type, reached by reflection, saves a file served over HTTP and
 * that a 404 makes it return false without leaving a file. A local HttpListener on a free loopback
 * port acts as the server and runs on a background task until the finally block stops it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class DownloadTests
{
    [Fact]
    public async Task OptionalDownloadSavesFileAndA404LeavesNone()
    {
        // Port 0 lets the OS pick a free port. The probe stops at once so that HttpListener can
        // bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serving = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener stops, which ends the loop so that the
                // awaited serving task can finish.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                byte[] body = Encoding.ASCII.GetBytes("updater bytes");
                // Only this exact path gets the body. Every other path, such as Setup/missing.exe,
                // gets a 404.
                if (context.Request.Url.AbsolutePath == "/Setup/LauncherUpdate.exe")
                    context.Response.OutputStream.Write(body, 0, body.Length);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });

        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            object download = Internal.New("Download", $"127.0.0.1:{port}");
            string local = Path.Combine(dir, "LauncherUpdate.exe.tmp");
            Assert.True(await (Task<bool>)Internal.Call("Download", download, "TryDownloadOptional", "Setup/LauncherUpdate.exe", local));
            Assert.Equal("updater bytes", File.ReadAllText(local));

            string missing = Path.Combine(dir, "missing.tmp");
            Assert.False(await (Task<bool>)Internal.Call("Download", download, "TryDownloadOptional", "Setup/missing.exe", missing));
            Assert.False(File.Exists(missing));
        }
        finally
        {
            listener.Stop();
            await serving;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
