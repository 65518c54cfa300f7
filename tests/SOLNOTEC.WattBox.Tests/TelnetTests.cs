using System.Linq;
using SOLNOTEC.Devices;
using Xunit;

public class TelnetTests
{
    [Fact]
    public void LinkReadsIdentityAndOutlets()
    {
        using Rig rig = new Rig();
        Assert.True(rig.Link());
        Assert.Equal(WattBoxProtocol.telnet, rig.Box.Protocol);
        Assert.Equal(new[] { "WB-700-IPV-12", "2.0.0.1", "wattbox-standin", "ST0000000001" }, new[] { rig.Box.Model, rig.Box.Firmware, rig.Box.Hostname, rig.Box.SerialNumber });
        // Linking reports each outlet once through onAdd, in outlet order.
        Assert.Equal(new[] { "add Router", "add TV", "add Amp" }, rig.Snapshot());
        Assert.Equal(new[] { true, false, true }, rig.Box.Outlets.Values.Select(o => o.isOn));
        Assert.Equal(new[] { WattBoxMode.enabled, WattBoxMode.enabled, WattBoxMode.resetOnly }, rig.Box.Outlets.Values.Select(o => o.Mode));
    }

    [Fact]
    public void RefusesWrongPasswordEmptyHostAndEmptyUsername()
    {
        using Rig rig = new Rig();
        Assert.False(rig.Link("wrong"));
        Assert.Equal(new[] { "invalidLogin" }, rig.Snapshot());
        // A blank host is reported as invalidIP and an empty username as invalidLogin, and neither
        // links.
        Assert.False(rig.Box.Link(" ", "wattbox", "wattbox", rig.StandIn.TelnetPort));
        Assert.False(rig.Box.Link("127.0.0.1", "", "wattbox", rig.StandIn.TelnetPort));
        Assert.Equal(new[] { "invalidLogin", "invalidIP", "invalidLogin" }, rig.Snapshot());
    }

    [Fact]
    public void SwitchToggleAndResetComeBackThroughOnUpdate()
    {
        using Rig rig = new Rig();
        Assert.True(rig.Link());
        rig.Outlet(2).setClose();
        rig.Expect("update 2 on TV available");
        rig.Outlet(1).setOpen();
        rig.Expect("update 1 off Router available");
        rig.Outlet(1).setToggle();
        rig.Expect("update 1 on Router available");
        // A reset shows up as two updates, off and then on again.
        rig.Outlet(3).setReset(1);
        rig.Expect("update 3 off Amp available");
        rig.Expect("update 3 on Amp available");
        Assert.Equal(new[] { true, true, true }, rig.StandIn.Outlets.Select(o => o.On));
    }

    [Fact]
    public void RenameModeRawCommandAndDispose()
    {
        using Rig rig = new Rig();
        Assert.True(rig.Link());
        // Only the later rename to Modem is expected as an update.
        rig.Outlet(1).setName(" ");
        rig.Outlet(1).setName("Modem");
        rig.Expect("update 1 on Modem available");
        Assert.Equal("Modem", rig.StandIn.Outlets[0].Name);

        rig.Outlet(1).setMode(WattBoxMode.disabled);
        Assert.Equal(WattBoxMode.disabled, rig.Outlet(1).Mode);
        // The unknown mode is refused through onError, so error is the last event.
        rig.Outlet(1).setMode(WattBoxMode.unknown);
        Assert.Equal("error", rig.Snapshot().Last());

        Assert.True(rig.Box.Command("outlet 2 on"));
        rig.Expect("update 2 on TV available");
        Assert.Equal(1, rig.StandIn.Outlets[0].Mode);

        // After Dispose the box is no longer linked, and Command returns false instead of sending.
        rig.Box.Dispose();
        Assert.False(rig.Box.isLinked);
        Assert.False(rig.Box.Command("outlet 2 off"));
    }

    [Fact]
    public void RefreshReadsWhatChangedOnTheDevice()
    {
        using Rig rig = new Rig();
        Assert.True(rig.Link());
        rig.StandIn.Outlets[0].On = false;
        rig.Box.Refresh();
        rig.Expect("update 1 off Router available");
    }

    [Fact]
    public void LostLinkMakesOutletsUnavailableUntilItLogsInAgain()
    {
        using Rig rig = new Rig();
        Assert.True(rig.Link());
        // Dropping the sessions must mark every outlet unavailable. The change made while the link
        // is down is only seen once the box logs in again, which is why that wait is 20 seconds.
        rig.StandIn.DropSessions();
        rig.Expect("update 1 on Router unavailable");
        rig.StandIn.Outlets[1].On = true;
        rig.Expect("update 2 on TV available", 20);
        rig.Expect("update 1 on Router available");
    }
}
