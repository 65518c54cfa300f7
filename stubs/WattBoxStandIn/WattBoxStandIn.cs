// A stand-in for a SnapAV WattBox, not the device: it plays one WattBox on 127.0.0.1 so that the
// library, its tests and its example can run here. It keeps its outlets' state and answers from it,
// over Telnet and over HTTP/XML with Basic authentication.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Plays one outlet strip on the loopback address so the client library can be run against it.
/// Start opens a Telnet listener and an HTTP listener, each served on background threads, and both
/// read and change the shared Outlets list under its lock. Telnet sessions must log in with
/// Username and Password before their lines reach command, and HTTP requests need the matching
/// Basic header. Every accepted Switch, from either side, sends ~OutletStatus to all logged-in
/// Telnet sessions. Dispose stops both listeners and closes the sessions.
/// </summary>
public class WattBoxStandIn : IDisposable
{
    /// <summary>One outlet: its name, on/off state and mode in Telnet numbers (0 enabled, 1 disabled, 2 reset only).</summary>
    public class Outlet
    {
        public string Name;
        public bool On;
        public int Mode;
    }

    public string Username = "wattbox";
    public string Password = "wattbox";
    public string Model = "WB-700-IPV-12";
    public string Firmware = "2.0.0.1";
    public string Hostname = "wattbox-standin";
    public string Serial = "ST0000000001";
    public readonly List<Outlet> Outlets = new List<Outlet>();

    /// <summary>Bound ports; a negative port stays closed, 0 takes a free one.</summary>
    public int TelnetPort;
    public int HttpPort;

    private TcpListener telnet;
    private HttpListener http;
    private readonly List<Stream> sessions = new List<Stream>();

    public WattBoxStandIn(int telnetPort, int httpPort)
    {
        TelnetPort = telnetPort;
        HttpPort = httpPort;
    }

    public void Start()
    {
        if (TelnetPort >= 0)
        {
            telnet = new TcpListener(IPAddress.Loopback, TelnetPort);
            telnet.Start();
            TelnetPort = ((IPEndPoint)telnet.LocalEndpoint).Port;
            new Thread(acceptTelnet) { IsBackground = true }.Start();
        }

        if (HttpPort >= 0)
        {
            if (HttpPort == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                HttpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{HttpPort}/");
            http.Start();
            new Thread(acceptHttp) { IsBackground = true }.Start();
        }
    }

    /// <summary>Closes every open Telnet session, as a device that lost its link; keeps listening.</summary>
    public void DropSessions()
    {
        lock (sessions)
        {
            sessions.ForEach(s => s.Dispose());
            sessions.Clear();
        }
    }

    public void Dispose()
    {
        telnet?.Stop();
        if (http != null && http.IsListening)
        {
            http.Close();
        }

        DropSessions();
    }

    private void acceptTelnet()
    {
        try
        {
            while (true)
            {
                TcpClient client = telnet.AcceptTcpClient();
                new Thread(() => serveTelnet(client)) { IsBackground = true }.Start();
            }
        }
        catch (Exception)
        {
            // listener stopped.
        }
    }

    private void serveTelnet(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                write(stream, "Username: ");
                string user = reader.ReadLine();
                write(stream, "Password: ");
                string password = reader.ReadLine();
                if (user != Username || password != Password)
                {
                    write(stream, "Invalid Login\r\n");
                    return;
                }

                write(stream, $"Successfully Logged In\r\n?Model={Model}\r\n?Firmware={Firmware}\r\n?Hostname={Hostname}\r\n?SerialNumber={Serial}\r\n");
                lock (sessions)
                {
                    sessions.Add(stream);
                }

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string reply = command(line.Trim());
                    if (reply != null)
                    {
                        write(stream, reply + "\r\n");
                    }
                }
            }
            catch (Exception)
            {
                // session closed.
            }
        }
    }

    /// <summary>Runs one Telnet command; returns the reply line, or null when the change is reported by itself.</summary>
    private string command(string line)
    {
        Match m;
        lock (Outlets)
        {
            switch (line.ToLowerInvariant())
            {
                case "outlet all status":
                    return $"?OutletStatus={states()}";
                case "get outlet count":
                    return $"?OutletCount={Outlets.Count}";
                case "get outlet names":
                case "outlet name status":
                    return "?OutletNames=" + string.Join(",", Outlets.Select(o => $"\"{o.Name}\""));
                case "outlet mode status":
                    return "?OutletMode=" + string.Join(",", Outlets.Select(o => o.Mode));
                // Current and power are fixed values here (0.5 and 60 for an outlet that is on, 0
                // for one that is off), unlike the device, which reports what it measures.
                case "outlet all current status":
                    return "?OutletCurrent=" + string.Join(",", Outlets.Select(o => o.On ? "0.5" : "0.0"));
                case "outlet all power status":
                    return "?OutletPower=" + string.Join(",", Outlets.Select(o => o.On ? "60" : "0"));
            }

            if ((m = Regex.Match(line, @"^outlet (\d+) (on|off|toggle|reset)(?: (\d+)s)?$", RegexOptions.IgnoreCase)).Success
                && Switch(int.Parse(m.Groups[1].Value), m.Groups[2].Value.ToLowerInvariant(), m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0))
            {
                return null;
            }

            if ((m = Regex.Match(line, "^outlet (\\d+) name \"([^\"]*)\"$", RegexOptions.IgnoreCase)).Success && valid(m))
            {
                Outlets[int.Parse(m.Groups[1].Value) - 1].Name = m.Groups[2].Value;
                return null;
            }

            if ((m = Regex.Match(line, @"^outlet (\d+) mode ([012])$", RegexOptions.IgnoreCase)).Success && valid(m))
            {
                Outlets[int.Parse(m.Groups[1].Value) - 1].Mode = int.Parse(m.Groups[2].Value);
                return null;
            }
        }

        return "~Invalid command";
    }

    /// <summary>
    /// Switches outlet N, or every outlet for 0: "on", "off", "toggle", or "reset" (off, then on after
    /// the seconds, at once for 0). Reports each change with ~OutletStatus. False for an unknown outlet.
    /// </summary>
    public bool Switch(int number, string action, int seconds = 0)
    {
        lock (Outlets)
        {
            if (number < 0 || number > Outlets.Count)
            {
                return false;
            }

            List<Outlet> chosen = number == 0 ? Outlets.ToList() : new List<Outlet> { Outlets[number - 1] };
            chosen.ForEach(o => o.On = action == "on" || (action == "toggle" && !o.On));
            broadcast();
            if (action == "reset" && seconds == 0)
            {
                chosen.ForEach(o => o.On = true);
                broadcast();
            }
            else if (action == "reset")
            {
                Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ =>
                {
                    lock (Outlets)
                    {
                        chosen.ForEach(o => o.On = true);
                        broadcast();
                    }
                });
            }
        }

        return true;
    }

    private bool valid(Match m) => int.TryParse(m.Groups[1].Value, out int n) && n >= 1 && n <= Outlets.Count;

    private string states() => string.Join(",", Outlets.Select(o => o.On ? 1 : 0));

    private void broadcast()
    {
        lock (sessions)
        {
            sessions.ForEach(s => write(s, $"~OutletStatus={states()}\r\n"));
        }
    }

    private static void write(Stream stream, string text)
    {
        try
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }
        catch (Exception)
        {
            // the reader sees the closed session.
        }
    }

    private void acceptHttp()
    {
        try
        {
            while (true)
            {
                serveHttp(http.GetContext());
            }
        }
        catch (Exception)
        {
            // listener stopped.
        }
    }

    private void serveHttp(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        string body = string.Empty;
        string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Username}:{Password}"));
        if (context.Request.Headers["Authorization"] != expected)
        {
            response.StatusCode = 401;
            response.AddHeader("WWW-Authenticate", "Basic realm=\"WattBox\"");
        }
        else if (context.Request.Url.AbsolutePath == "/wattbox_info.xml")
        {
            lock (Outlets)
            {
                body = "<?xml version=\"1.0\"?><request>"
                    + $"<host_name>{Hostname}</host_name><hardware_version>{Model}</hardware_version>"
                    + $"<firmware_version>{Firmware}</firmware_version><serial_number>{Serial}</serial_number><auto_reboot>0</auto_reboot>"
                    + $"<outlet_name>{string.Join(",", Outlets.Select(o => o.Name))}</outlet_name>"
                    + $"<outlet_status>{states()}</outlet_status>"
                    + $"<outlet_mode>{string.Join(",", Outlets.Select(o => o.Mode == 0 ? 1 : o.Mode == 1 ? 0 : 2))}</outlet_mode>"
                    + "</request>";
            }

            response.ContentType = "text/xml";
        }
        else if (context.Request.Url.AbsolutePath == "/control.cgi"
            && int.TryParse(context.Request.QueryString["outlet"], out int outlet)
            && new[] { "0", "1", "3" }.Contains(context.Request.QueryString["command"]))
        {
            string action = context.Request.QueryString["command"] == "0" ? "off" : context.Request.QueryString["command"] == "1" ? "on" : "reset";
            response.StatusCode = Switch(outlet, action) ? 200 : 400;
        }
        else
        {
            response.StatusCode = 404;
        }

        byte[] data = Encoding.UTF8.GetBytes(body);
        response.OutputStream.Write(data, 0, data.Length);
        response.Close();
    }
}
