/*
 * Checks the XPath filter for recent 5156/5157 security events, where seconds become milliseconds
 * and a zero window becomes 1000 ms.
 */
using GarvaTor.Events.Security;

namespace GarvaTor.Tests;

public sealed class SecurityEventQueryTests
{
    [Fact]
    public void Recent_515x_xpath_selects_both_events_within_the_window_in_milliseconds()
    {
        Assert.Equal(
            "*[System[(EventID=5156 or EventID=5157) and TimeCreated[timediff(@SystemTime) <= 30000]]]",
            SecurityEventQuery.BuildRecent515xXPath(30));
        Assert.Contains("<= 1000]", SecurityEventQuery.BuildRecent515xXPath(0));
    }
}
