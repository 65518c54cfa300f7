// Starts the WattBox stand-in (see WattBoxStandIn.cs) on 127.0.0.1 until it is stopped with Ctrl+C.
// Options, with their defaults:
//   --telnet-port 2323    --http-port 8080    (a port of "off" stays closed)
//   --username wattbox    --password wattbox
//   --names "Router,Cable Box,TV,Amplifier"   --states 1,1,0,0   --modes 0,0,0,0
//   (states: 1 on, 0 off; modes: 0 enabled, 1 disabled, 2 reset only)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

Dictionary<string, string> options = new Dictionary<string, string>
{
    ["--telnet-port"] = "2323", ["--http-port"] = "8080", ["--username"] = "wattbox", ["--password"] = "wattbox",
    ["--names"] = "Router,Cable Box,TV,Amplifier", ["--states"] = "1,1,0,0", ["--modes"] = "0,0,0,0",
};
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (!options.ContainsKey(args[i]))
    {
        Console.Error.WriteLine($"unknown option {args[i]}");
        return 1;
    }

    options[args[i]] = args[i + 1];
}

int port(string name) => options[name] == "off" ? -1 : int.Parse(options[name]);
string[] names = options["--names"].Split(','), states = options["--states"].Split(','), modes = options["--modes"].Split(',');
WattBoxStandIn standIn = new WattBoxStandIn(port("--telnet-port"), port("--http-port"))
{
    Username = options["--username"],
    Password = options["--password"],
};
standIn.Outlets.AddRange(names.Select((name, i) => new WattBoxStandIn.Outlet
{
    Name = name.Trim(),
    On = i < states.Length && states[i].Trim() == "1",
    Mode = i < modes.Length ? int.Parse(modes[i]) : 0,
}));
standIn.Start();
Console.WriteLine($"WattBox stand-in: Telnet {(standIn.TelnetPort < 0 ? "closed" : "127.0.0.1:" + standIn.TelnetPort)}, HTTP {(standIn.HttpPort < 0 ? "closed" : "127.0.0.1:" + standIn.HttpPort)}, {standIn.Outlets.Count} outlets");
Thread.Sleep(Timeout.Infinite);
return 0;
