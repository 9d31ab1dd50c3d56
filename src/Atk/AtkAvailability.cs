using System.Net.Sockets;
using System.Security.Authentication;

namespace TelvoBex.Atk;

/// <summary>
/// Sorts ATK failures into "try again later" (no reply, timeout, busy, server error) and
/// definitive refusals, and words transport errors for the operator.
/// </summary>
public static class AtkAvailability
{
    /// <summary>
    /// 0 (no reply), 408, 429 and 5xx are transient; every other status is a definitive answer.
    /// </summary>
    public static bool IsTransient(int statusCode) =>
        statusCode is 0 or 408 or 429 or >= 500;

    /// <summary>User-facing text for a failure that never got an ATK reply.</summary>
    public static string Describe(Exception ex)
    {
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            switch (cur)
            {
                case AuthenticationException:
                    return "Lidhja e sigurt (TLS) me ATK dështoi. Kontrollo datën/orën e PC-së dhe certifikatat.";
                case TimeoutException:
                case TaskCanceledException:
                    return "ATK nuk u përgjigj në kohë.";
                case SocketException socket when socket.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData:
                    return "Serveri i ATK nuk u gjet (DNS). Kontrollo lidhjen me internet.";
                case SocketException:
                    return "ATK i paarritshëm. Kontrollo lidhjen me internet.";
            }
        }

        return ex is HttpRequestException
            ? "ATK i paarritshëm. Kontrollo lidhjen me internet."
            : "ATK i paarritshëm: " + ex.Message;
    }
}
