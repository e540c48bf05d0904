using Selnolia.NetworkManager.AdminClient;
using Xunit;

namespace Selnolia.Tests.NetworkManager;

public class TerminalAccessPolicyTests
{
    [Theory]
    [InlineData("pending", true, false)]
    [InlineData("revoked", true, false)]
    [InlineData("approved", false, true)]
    [InlineData("Approved", false, false)]
    public void Approve_and_revoke_follow_the_terminal_status(string status, bool approve, bool revoke)
    {
        var terminal = new TerminalRecord(Guid.NewGuid().ToString(), "CAJA-01", status, null);
        Assert.Equal((approve, revoke), (TerminalAccessPolicy.CanApprove(terminal), TerminalAccessPolicy.CanRevoke(terminal)));
    }

    [Theory]
    [InlineData("00000000-0000-0000-0000-000000000000")]
    [InlineData("CAJA-01")]
    public void No_change_for_an_invalid_terminal_id(string id)
    {
        Assert.False(TerminalAccessPolicy.CanApprove(new TerminalRecord(id, "CAJA-01", "pending", null)));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(400, true)]
    [InlineData(401, false)]
    public void Reason_needs_text_up_to_400_characters(int length, bool valid)
    {
        Assert.Equal(valid, TerminalAccessPolicy.ValidReason(new string('x', length)));
    }

    [Theory]
    [InlineData(44, true)]
    [InlineData(46, false)]
    [InlineData(-1, false)]
    [InlineData(null, false)]
    public void Writes_need_a_snapshot_younger_than_45_seconds(int? ageSeconds, bool fresh)
    {
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(fresh, TerminalAccessPolicy.IsSnapshotFresh(ageSeconds is { } age ? now.AddSeconds(-age) : null, now, TimeSpan.FromSeconds(45)));
    }
}
