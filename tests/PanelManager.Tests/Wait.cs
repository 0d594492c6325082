/*
 * Polls a condition every 10 ms until it holds, throwing TimeoutException after timeoutMs, which
 * defaults to 2000.
 */
namespace PanelManager.Tests;

internal static class Wait
{
    public static void Until(Func<bool> condition, int timeoutMs = 2000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in " + timeoutMs + " ms.");
            Thread.Sleep(10);
        }
    }
}
