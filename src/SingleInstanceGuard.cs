using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Wallpaper.Client;

/// <summary>
/// Keeps one tray process per data directory. The first process listens on a loopback port that it
/// writes under the data root; a later one hands its ticket and its wish to show the window to that
/// port and gets null. A named mutex does not reach across processes under Mono, a port does.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    private const string Acknowledgement = "ok";
    private readonly TcpListener _listener;

    /// <summary>
    /// Raised on a worker thread with the ticket (null when none) and whether the window should be
    /// shown, each time a later process hands over.
    /// </summary>
    public static event Action<string?, bool>? HandedOver;

    private SingleInstanceGuard(TcpListener listener)
    {
        _listener = listener;
    }

    private static string PortFilePath => Path.Combine(ClientPaths.AppDataRoot, "instance.port");

    public static SingleInstanceGuard? TryAcquire(string? handoffTicket, bool showWindow)
    {
        if (TryHandOver(handoffTicket, showWindow))
        {
            return null;
        }

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        File.WriteAllText(PortFilePath, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        var guard = new SingleInstanceGuard(listener);
        _ = Task.Run(guard.AcceptLoopAsync);
        return guard;
    }

    /// <summary>
    /// True only when a listener at the recorded port took the message and acknowledged it, so a
    /// stale port file or another program on that port does not stop this start.
    /// </summary>
    private static bool TryHandOver(string? handoffTicket, bool showWindow)
    {
        try
        {
            if (!File.Exists(PortFilePath) || !int.TryParse(File.ReadAllText(PortFilePath).Trim(), out var port))
            {
                return false;
            }

            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            client.ReceiveTimeout = 5000;
            using var stream = client.GetStream();
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            var reader = new StreamReader(stream, Encoding.UTF8);
            writer.WriteLine((showWindow ? "show" : "tray") + "\t" + handoffTicket);
            return reader.ReadLine() == Acknowledgement;
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            return false;
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException or InvalidOperationException)
            {
                return;
            }

            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    client.ReceiveTimeout = 5000;
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    var parts = (await reader.ReadLineAsync())?.Split('\t');
                    if (parts is not { Length: 2 })
                    {
                        continue;
                    }

                    var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    await writer.WriteLineAsync(Acknowledgement);
                    HandedOver?.Invoke(parts[1].Length == 0 ? null : parts[1], parts[0] == "show");
                }
            }
            catch (Exception ex)
            {
                ClientDiagnostics.LogException("instance.handover_failed", ex);
            }
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        try
        {
            File.Delete(PortFilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
