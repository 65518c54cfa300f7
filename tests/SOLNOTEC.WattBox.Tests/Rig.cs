using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SOLNOTEC.Devices;
using Xunit;

/// <summary>
/// A WattBox stand-in on free loopback ports and a SOLNOTECWattBox that records what it reports.
/// </summary>
public sealed class Rig : IDisposable
{
    public readonly WattBoxStandIn StandIn;
    public readonly SOLNOTECWattBox Box = new SOLNOTECWattBox();
    public readonly List<string> Events = new List<string>();

    public Rig(bool telnet = true, bool http = true)
    {
        // A port of 0 is passed for each service the test asks for, and -1 for the others.
        StandIn = new WattBoxStandIn(telnet ? 0 : -1, http ? 0 : -1);
        StandIn.Outlets.Add(new WattBoxStandIn.Outlet { Name = "Router", On = true, Mode = 0 });
        StandIn.Outlets.Add(new WattBoxStandIn.Outlet { Name = "TV", On = false, Mode = 0 });
        StandIn.Outlets.Add(new WattBoxStandIn.Outlet { Name = "Amp", On = true, Mode = 2 });
        StandIn.Start();
        Box.HttpPort = StandIn.HttpPort;
        Box.onAdd = d => record($"add {d.Name}");
        // Outlet 2 switched on and available is recorded as "update 2 on TV available".
        Box.onUpdate = d => record($"update {((WattBoxOutlet)d).Number} {(d.isOn ? "on" : "off")} {d.Name} {(d.isAvailable ? "available" : "unavailable")}");
        Box.onError = e => record("error");
        Box.onInvalidIP = () => record("invalidIP");
        Box.onInvalidLogin = () => record("invalidLogin");
    }

    public bool Link(string password = "wattbox") => Box.Link("127.0.0.1", "wattbox", password, StandIn.TelnetPort);

    public WattBoxOutlet Outlet(int number) => Box.Outlets[number];

    /// <summary>Waits until the event has been recorded.</summary>
    public void Expect(string text, int seconds = 5)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Polls every 20 ms until the text appears or the time runs out.
        while (!Has(text) && watch.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            Thread.Sleep(20);
        }

        // Checks once more after the deadline and lists every recorded event in the message if the
        // text never arrived.
        Assert.True(Has(text), $"no '{text}' in: {string.Join(" | ", Snapshot())}");
    }

    public string Last() => Snapshot().LastOrDefault();

    public bool Has(string text) => Snapshot().Contains(text);

    public List<string> Snapshot()
    {
        lock (Events)
        {
            // Returns a copy so callers can search it without holding the lock while events keep
            // arriving.
            return new List<string>(Events);
        }
    }

    public void Dispose()
    {
        Box.Dispose();
        StandIn.Dispose();
    }

    private void record(string text)
    {
        lock (Events)
        {
            Events.Add(text);
        }
    }
}
