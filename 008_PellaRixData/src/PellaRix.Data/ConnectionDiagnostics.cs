/*
 * Turns a failed connection attempt into a cause and a readable message. Describe asks Classify
 * for the cause, then builds the message from the profile's host, port, user or display name and,
 * for timeouts, the elapsed time. Classify walks the exception and its inner exceptions, and the
 * first MySQL error code, socket error, timeout or TLS failure that matches decides the cause.
 * Anything unmatched becomes Other, and its message is the exception's own text.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using MySqlConnector;
using PellaRix.Core.Connections;

namespace PellaRix.Data;

/// <summary>Por qué falló una conexión, y el mensaje para quien la intentó.</summary>
public sealed record ConnectionDiagnosis(ConnectionFailure Failure, string Message);

/// <summary>Traduce el error de una conexión a una causa y a un mensaje que se entiende.</summary>
public static class ConnectionDiagnostics
{
    public static ConnectionDiagnosis Describe(Exception exception, ConnectionProfile profile, TimeSpan elapsed)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(profile);

        // The cause is settled first because it picks which message template the switch below
        // uses.
        var failure = Classify(exception);
        var where = profile.Display;
        // The timeout text rounds the elapsed seconds with F0, so 15.4 seconds shows as "15 s".
        var message = failure switch
        {
            ConnectionFailure.HostNotFound => $"No se encuentra la máquina «{profile.Host}».",
            ConnectionFailure.PortClosed => $"Nada escucha en {profile.Host}:{profile.Port}: ¿está arrancado el servidor?",
            ConnectionFailure.Timeout => $"{where} no respondió en {elapsed.TotalSeconds:F0} s.",
            ConnectionFailure.BadCredentials => $"El servidor rechaza el usuario o la contraseña de {where}.",
            ConnectionFailure.HostNotAllowed => $"El servidor no admite conexiones de «{profile.User}» desde este equipo.",
            ConnectionFailure.AccessDenied => $"«{profile.User}» no tiene permiso para esto: {exception.Message}",
            ConnectionFailure.DatabaseNotFound => $"La base de datos no existe en {where}: {exception.Message}",
            ConnectionFailure.Tls => $"Falló el cifrado TLS con {where}: {exception.Message}",
            _ => exception.Message,
        };
        return new ConnectionDiagnosis(failure, message);
    }

    private static ConnectionFailure Classify(Exception exception)
    {
        // The outermost match wins: a wrapper exception holding a SocketException with
        // ConnectionRefused still classifies as PortClosed, because each inner level is checked in
        // turn.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                // A plain AccessDenied code means bad credentials, while the database and table
                // access-denied codes further down mean missing permissions.
                case MySqlException { ErrorCode: MySqlErrorCode.AccessDenied }:
                    return ConnectionFailure.BadCredentials;
                case MySqlException { ErrorCode: MySqlErrorCode.HostNotPrivileged }:
                    return ConnectionFailure.HostNotAllowed;
                case MySqlException { ErrorCode: MySqlErrorCode.UnknownDatabase }:
                    return ConnectionFailure.DatabaseNotFound;
                case MySqlException { ErrorCode: MySqlErrorCode.DatabaseAccessDenied or MySqlErrorCode.TableAccessDenied }:
                    return ConnectionFailure.AccessDenied;
                case SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain }:
                    return ConnectionFailure.HostNotFound;
                case SocketException { SocketErrorCode: SocketError.ConnectionRefused }:
                    return ConnectionFailure.PortClosed;
                case SocketException { SocketErrorCode: SocketError.TimedOut }:
                case TimeoutException:
                    return ConnectionFailure.Timeout;
                case AuthenticationException:
                    return ConnectionFailure.Tls;
            }
        }

        // Reached when no level of the chain matched any case above.
        return ConnectionFailure.Other;
    }
}
