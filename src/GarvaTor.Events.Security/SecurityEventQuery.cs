using System;
using System.Linq;

namespace GarvaTor.Events.Security;

public static class SecurityEventQuery
{
    // Security log XPath: EventID 5156 or 5157 within a recent time window
    public static string BuildRecent515xXPath(int secondsWindow)
    {
        // Clamped to at least one second; secondsWindow above int.MaxValue/1000 overflows the
        // multiplication.
        var ms = Math.Max(1, secondsWindow) * 1000;
        // timediff is in milliseconds, so 30 seconds becomes 30000.
        return $"*[System[(EventID=5156 or EventID=5157) and TimeCreated[timediff(@SystemTime) <= {ms}]]]";
    }
}
