// Links to a WattBox, prints it, runs one command and prints its outlets again.
// dotnet run --project examples/WattBoxExample -- HOST USERNAME PASSWORD [--telnet-port N] [--http-port N] COMMAND
// COMMAND: on N | off N | toggle N | reset N [SECONDS] | name N TEXT | mode N enabled|disabled|resetOnly
//          | raw LINE | refresh | watch SECONDS
using System;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

// Links to a WattBox using the host and credentials from the command line, prints its details and
// outlets, runs one command, waits, prints the outlets again and disposes the box. The callbacks
// set on the box print each update and error as it arrives, including during the wait. The exit
// code is 2 for too few arguments, 1 for a failed link and 0 otherwise, even after an unknown
// command.
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: HOST USERNAME PASSWORD [--telnet-port N] [--http-port N] COMMAND [ARGS]");
    return 2;
}

string describe(SOLNOTECBaseDevice device)
{
    WattBoxOutlet outlet = (WattBoxOutlet)device;
    return $"outlet {outlet.Number} \"{outlet.Name}\": {(outlet.isOn ? "on" : "off")}, mode {outlet.Mode}, {(outlet.isAvailable ? "available" : "unavailable")}";
}

SOLNOTECWattBox box = new SOLNOTECWattBox
{
    onUpdate = device => Console.WriteLine($"onUpdate: {describe(device)}"),
    onError = text => Console.WriteLine($"onError: {text}"),
    onInvalidIP = () => Console.WriteLine("onInvalidIP"),
    onInvalidLogin = () => Console.WriteLine("onInvalidLogin"),
};
int telnetPort = 0, next = 3;
// Options are read in pairs from index 3 while the word starts with "--" and a value follows it.
// Any option other than --telnet-port sets the HTTP port. When the loop ends, next is the index of
// the first command word.
for (; next + 1 < args.Length && args[next].StartsWith("--"); next += 2)
{
    if (args[next] == "--telnet-port")
    {
        telnetPort = int.Parse(args[next + 1]);
    }
    else
    {
        box.HttpPort = int.Parse(args[next + 1]);
    }
}

void print()
{
    // Outlets are printed in key order, whatever order the dictionary holds them in.
    foreach (WattBoxOutlet outlet in box.Outlets.OrderBy(a => a.Key).Select(a => a.Value))
    {
        Console.WriteLine(describe(outlet));
    }
}

if (!box.Link(args[0], args[1], args[2], telnetPort))
{
    Console.WriteLine("Link failed");
    return 1;
}

Console.WriteLine($"Linked over {box.Protocol}: model {box.Model}, firmware {box.Firmware}, host name {box.Hostname}, serial number {box.SerialNumber}");
print();
string[] command = args.Skip(next).ToArray();
// The outlet number is the second command word, or 0 when that word is missing or is not a whole
// number.
int number = command.Length > 1 && int.TryParse(command[1], out int n) ? n : 0;
// This is how many seconds to wait before the final print. reset adds its delay, so "reset 3 5"
// waits 7 seconds, and watch replaces the value.
int wait = 2;
switch (command.ElementAtOrDefault(0))
{
    case "on":
    case "off":
        box.setOutlet(number, command[0] == "on");
        break;
    case "toggle":
        box.toggleOutlet(number);
        break;
    case "reset":
        int seconds = command.Length > 2 ? int.Parse(command[2]) : 0;
        box.resetOutlet(number, seconds);
        wait += seconds;
        break;
    case "name":
        box.setName(number, string.Join(" ", command.Skip(2)));
        break;
    case "mode":
        // Enum.Parse throws on text that names no WattBoxMode member.
        box.setMode(number, (WattBoxMode)Enum.Parse(typeof(WattBoxMode), command[2]));
        break;
    case "raw":
        Console.WriteLine($"Command sent: {box.Command(string.Join(" ", command.Skip(1)))}");
        break;
    case "refresh":
        box.Refresh();
        break;
    case "watch":
        wait = number;
        break;
    default:
        Console.Error.WriteLine($"unknown command: {string.Join(" ", command)}");
        break;
}

Thread.Sleep(TimeSpan.FromSeconds(wait));
Console.WriteLine("Outlets:");
print();
box.Dispose();
return 0;
