/*
 * Checks that the fade overloads of SOLNOTECSwitchDevice hand their fade to FadeTicks before
 * calling the parameterless setOn, setOff and setI a driver overrides. It also checks that
 * TTdevice converts FadeTicks into units of TTunitMs milliseconds.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using Xunit;

public class SwitchDeviceTests
{
    /// <summary>
    /// A driver as a caller derives one: records each call with the fade it saw.
    /// </summary>
    private class Dimmer : SOLNOTECSwitchDevice
    {
        public List<string> Calls = new List<string>();

        public override void setOn() => Calls.Add($"on {FadeTicks}");

        public override void setOff() => Calls.Add($"off {FadeTicks}");

        public override void setI() => Calls.Add($"i {Intensity} {FadeTicks}");
    }

    [Fact]
    public void FadeCallsReachTheDriverWithFadeTicks()
    {
        Dimmer dimmer = new Dimmer();
        dimmer.setOn(100);
        dimmer.setOff(200);
        dimmer.setI(42.5, 300);
        Assert.Equal(new[] { "on 100", "off 200", "i 42.5 300" }, dimmer.Calls);
    }

    [Fact]
    public void TTdeviceConvertsToAndFromTheDeviceUnit()
    {
        // With TTunitMs 1000, 2500 ms reads as 2 because the fraction is dropped, and writing 3
        // stores 3000.
        Dimmer seconds = new Dimmer { TTunitMs = 1000, FadeTicks = 2500 };
        Assert.Equal(2, seconds.TTdevice);
        seconds.TTdevice = 3;
        Assert.Equal(3000, seconds.FadeTicks);

        // A TTunitMs of 0 leaves the value unscaled in both directions.
        Dimmer milliseconds = new Dimmer { TTunitMs = 0, FadeTicks = 2500 };
        Assert.Equal(2500, milliseconds.TTdevice);
        milliseconds.TTdevice = 3;
        Assert.Equal(3, milliseconds.FadeTicks);
    }
}
