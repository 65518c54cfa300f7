/*
 * Runs the library's HTTP/XML path against WattBoxStandIn with its Telnet port closed, checking
 * linking, identity and outlet reading, switching, refused operations and polling through the text
 * that Rig.Snapshot and Rig.Last return.
 */
using System.Linq;
using SOLNOTEC.Devices;
using Xunit;

public class HttpTests
{
    [Fact]
    public void FallbackLinkReadsIdentityAndOutlets()
    {
        using Rig rig = new Rig(telnet: false);
        Assert.True(rig.Link());
        Assert.Equal(WattBoxProtocol.xml, rig.Box.Protocol);
        Assert.Equal(new[] { "WB-700-IPV-12", "2.0.0.1", "wattbox-standin", "ST0000000001" }, new[] { rig.Box.Model, rig.Box.Firmware, rig.Box.Hostname, rig.Box.SerialNumber });
        Assert.Equal(new[] { "add Router", "add TV", "add Amp" }, rig.Snapshot());
        Assert.Equal(new[] { true, false, true }, rig.Box.Outlets.Values.Select(o => o.isOn));
        // These are the XML numbers that serveHttp sends: Telnet mode 0 goes out as 1 (enabled),
        // and 2 stays 2 (resetOnly).
        Assert.Equal(new[] { WattBoxMode.enabled, WattBoxMode.enabled, WattBoxMode.resetOnly }, rig.Box.Outlets.Values.Select(o => o.Mode));
    }

    [Fact]
    public void RefusesWrongPasswordAndNothingListening()
    {
        using Rig rig = new Rig(telnet: false);
        Assert.False(rig.Link("wrong"));
        Assert.Equal(new[] { "invalidLogin" }, rig.Snapshot());
        rig.StandIn.Dispose();
        // With the listener closed, this link gets no response at all, unlike the first, which
        // serveHttp answered with 401 for the wrong password.
        Assert.False(rig.Link());
        Assert.Equal(new[] { "invalidLogin", "invalidIP" }, rig.Snapshot());
    }

    [Fact]
    public void SwitchToggleAndResetComeBackThroughOnUpdate()
    {
        using Rig rig = new Rig(telnet: false);
        Assert.True(rig.Link());
        rig.Outlet(2).setClose();
        Assert.Equal("update 2 on TV available", rig.Last());
        rig.Outlet(1).setOpen();
        Assert.Equal("update 1 off Router available", rig.Last());
        rig.Outlet(2).setToggle();
        Assert.Equal("update 2 off TV available", rig.Last());
        rig.Outlet(1).setReset();
        // serveHttp calls Switch with no seconds, so the reset turns Router back on at once and
        // the last update reads on; the outlets end as they began: on, off, on.
        Assert.Equal("update 1 on Router available", rig.Last());
        Assert.Equal(new[] { true, false, true }, rig.StandIn.Outlets.Select(o => o.On));
    }

    [Fact]
    public void ResetOfAllRenameModeAndRawCommandAreRefused()
    {
        using Rig rig = new Rig(telnet: false);
        Assert.True(rig.Link());
        rig.Box.resetOutlet(0);
        rig.Outlet(1).setName("Modem");
        rig.Outlet(1).setMode(WattBoxMode.disabled);
        Assert.False(rig.Box.Command("outlet 1 off"));
        Assert.Equal(new[] { "error", "error", "error" }, rig.Snapshot().Skip(3));
        // Outlet 1 still has its name and mode 0 on the device, so neither refused change reached
        // it.
        Assert.Equal(("Router", 0), (rig.StandIn.Outlets[0].Name, rig.StandIn.Outlets[0].Mode));
    }

    [Fact]
    public void RefreshReadsWhatChangedOnTheDeviceAndAFailedPollMarksOutletsUnavailable()
    {
        using Rig rig = new Rig(telnet: false);
        Assert.True(rig.Link());
        rig.StandIn.Outlets[0].On = false;
        rig.Box.Refresh();
        Assert.Equal("update 1 off Router available", rig.Last());
        // Disposing closes the listener, so the next poll gets no response and each outlet is
        // reported unavailable with its last known state.
        rig.StandIn.Dispose();
        rig.Box.pollingUpdate();
        Assert.Equal(new[] { "update 1 off Router unavailable", "update 2 off TV unavailable", "update 3 on Amp unavailable" }, rig.Snapshot().Skip(4));
    }
}
