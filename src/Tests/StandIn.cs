/*
 * Holds the test endpoint and account, a helper that returns an already connected client
 * (anonymous when no user is given) and a polling wait for results that are not delivered by a
 * direct call.
 */
namespace FenleVo.Tests;

/// <summary>The stand-in server's endpoint and users (stubs/core/standin-setup.txt).</summary>
internal static class StandIn
{
    public const string Endpoint = "opc.tcp://127.0.0.1:48400";
    public const string User = "operator", Password = "op-secret";

    public static GarlavexOpcUa Connect(string? user = null, string? password = null)
    {
        var ua = new GarlavexOpcUa(Endpoint, username: user, password: password);
        ua.Connect();
        return ua;
    }

    /// <summary>Waits until the condition holds or the timeout passes.</summary>
    public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // The condition is checked before the deadline, so it runs at least once even with a zero
        // timeout; at 20 ms per poll, the default 5000 ms gives about 250 checks.
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}
