/*
 * Fake SMTP server for tests. It listens on a free loopback port and, from construction on, serves
 * a single client. It answers just enough for a sender to finish and stores the text sent after
 * DATA in Received.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PellaRix.Cli.Tests;

/// <summary>Un servidor SMTP mínimo en loopback que guarda el primer mensaje que recibe.</summary>
internal sealed class SmtpListener : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port; Port reads it back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public SmtpListener()
    {
        _listener.Start();
        // Started here so the listener is already accepting when a test hands Port to the program.
        Received = ReceiveAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public Task<string> Received { get; }

    private async Task<string> ReceiveAsync()
    {
        using var client = await _listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        var message = new StringBuilder();
        await writer.WriteLineAsync("220 pruebas ESMTP");
        // Any command other than DATA and QUIT, such as EHLO, MAIL or RCPT, gets a plain 250.
        while (await reader.ReadLineAsync() is { } line)
        {
            if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
            {
                await writer.WriteLineAsync("354 adelante");
                // A line holding only "." ends the message body.
                while (await reader.ReadLineAsync() is { } data && data != ".")
                {
                    message.AppendLine(data);
                }

                await writer.WriteLineAsync("250 recibido");
            }
            else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
            {
                await writer.WriteLineAsync("221 adiós");
                break;
            }
            else
            {
                await writer.WriteLineAsync("250 vale");
            }
        }

        // Holds what came after DATA, or an empty string if the client quit without sending any.
        return message.ToString();
    }

    public void Dispose() => _listener.Stop();
}
