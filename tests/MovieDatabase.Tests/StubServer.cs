/*
 * Starts a stub program as "dotnet name.dll port arguments" from the test output folder, with a
 * loopback port picked by FreePort before launch. The constructor then polls a TCP connection
 * until the stub accepts it, and Dispose kills the whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace MovieDatabase.Tests;

/// <summary>
/// Runs one of the stubs/ programs, built beside the tests, on a free loopback port.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;

    /// <summary>
    /// The initializer runs before the constructor body, so the port is known when the arguments
    /// are built.
    /// </summary>
    public int Port { get; } = FreePort();

    public StubServer(string name, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
        // The port always comes first, followed by any extra arguments, such as the SQL stub's
        // data file.
        start.ArgumentList.Add(Port.ToString());
        foreach (string argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        _process = Process.Start(start)!;
        // Retries every 100 ms. Once 30 seconds pass or the process exits, the filter is false and
        // the SocketException escapes the constructor.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                // A successful connect means the stub is listening. The probe connection is closed
                // by using.
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>A loopback port that nothing listens on at the time of the call.</summary>
    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is read and then released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Killing the entire process tree and waiting ensures the stub has ended before the object
        // is disposed.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
