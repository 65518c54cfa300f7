/*
 * Talks to a power device over HTTP with basic authentication. Connect builds a fresh client,
 * links it to the device's root URL and confirms the device is there by fetching status.
 * FetchStatus reads an XML state document and maps it into a DeviceStatus, and SetOutletState
 * sends an outlet command as a query string. Both request methods share one client and serialise
 * each request with its status read under a lock. Each also records whether the last reply was
 * 401, so callers can tell bad credentials from an absent device. Exceptions are logged and
 * returned as null or false instead of being thrown.
 */
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using static SOLNOTEC.Devices.SOLNOTECWattBox;

internal sealed class WattBoxHttpConnector : IDisposable
{
    public Action<string> LogConsole;
    public Action<string, Exception> LogException;

    /// <summary>
    /// Rewritten after every FetchStatus or SetOutletState; it is true only when the most recent
    /// reply code was 401.
    /// </summary>
    private bool isUnauthorized;

    private SOLNOTECHttp http;
    private readonly object LockAccess = new object();

    public bool IsUnauthorized() => isUnauthorized;

    private void IsUnauthorized(bool value) => isUnauthorized = value;

    public bool Connect(string IPAddress, int Port, string Username, string Password)
    {
        LogConsole?.Invoke($"{methodInfo()} -> IPAddress: {IPAddress}, Port: {Port}, Username: {Username}");

        try
        {
            // Drops any earlier client first, so calling Connect again never leaves two clients
            // alive.
            Dispose();

            http = new SOLNOTECHttp(false) { onConsole = LogConsole, onException = LogException };
            http.AddBasicAuthentication(Username ?? String.Empty, Password ?? String.Empty);

            string url = (Port <= 0 || Port == 80) ? $"http://{IPAddress}/" : $"http://{IPAddress}:{Port}";

            if (!http.Link(url, 10, "text/plain"))
            {
                return false;
            }

            // A 401 still counts as connected, since the device answered; IsUnauthorized then
            // tells the caller that the credentials were rejected.
            return FetchStatus() != null || IsUnauthorized();
        }
        catch (Exception ex)
        {
            LogException?.Invoke($"{methodInfo()}", ex);
        }
        return false;
    }

    public DeviceStatus FetchStatus()
    {
        LogConsole?.Invoke($"{methodInfo()}");

        try
        {
            if (http == null)
            {
                return null;
            }

            string response;
            HttpStatusCode code;

            // Keeping the request and the read of http.Response under one lock stops another
            // thread's request from replacing Response before this status code is taken.
            lock (LockAccess)
            {
                response = http.getString(cpGetState, 3);
                // A missing response object counts as ServiceUnavailable, which yields null below
                // and clears the unauthorized flag.
                code = http.Response?.StatusCode ?? HttpStatusCode.ServiceUnavailable;
            }

            IsUnauthorized(code == HttpStatusCode.Unauthorized);

            if (code != HttpStatusCode.OK || string.IsNullOrEmpty(response))
            {
                return null;
            }

            return parseStateResponse(response);
        }
        catch (Exception ex)
        {
            LogException?.Invoke($"{methodInfo()}", ex);
        }
        return null;
    }

    public bool SetOutletState(int plugNumber, int value)
    {
        LogConsole?.Invoke($"{methodInfo()} -> plugNumber: {plugNumber}, value: {value}");

        try
        {
            if (http == null)
            {
                return false;
            }

            HttpStatusCode code;

            lock (LockAccess)
            {
                // The response body is ignored; only the status code decides the result.
                http.getString($"{cpSetOutlet}{plugNumber}&command={value}", 3);
                code = http.Response?.StatusCode ?? HttpStatusCode.ServiceUnavailable;
            }

            IsUnauthorized(code == HttpStatusCode.Unauthorized);

            return code == HttpStatusCode.OK;
        }
        catch (Exception ex)
        {
            LogException?.Invoke($"{methodInfo()}", ex);
        }
        return false;
    }

    public void Dispose()
    {
        LogConsole?.Invoke($"{methodInfo()}");

        http?.Dispose();
        http = null;
    }

    private DeviceStatus parseStateResponse(string body)
    {
        LogConsole?.Invoke($"{methodInfo()}");

        // Malformed XML makes XDocument.Parse throw, and the caller's catch turns that into a null
        // status.
        XElement root = XDocument.Parse(body).Root;
        if (root == null)
        {
            return null;
        }

        // Any state token other than the off constant counts as on, including tokens the code
        // doesn't recognise.
        DeviceStatus status = new DeviceStatus
        {
            Hostname = getXmlValue(root, cpXmlTagSystem),
            Firmware = getXmlValue(root, cpXmlTagFirmware),
            Serial = getXmlValue(root, cpXmlTagSerial),
            Description = getXmlValue(root, cpXmlTagModel),
            OutletNames = SOLNOTECWattBox.parseNames(getXmlValue(root, cpXmlTagName)),
            OutletStates = parseStates(getXmlValue(root, cpXmlTagState)).Select(s => s != cpButtonOff).ToList(),
            Modes = parseStates(getXmlValue(root, cpXmlTagMode)).Select(parseMode).ToList()
        };

        // A document with neither outlet names nor outlet states is not treated as a status.
        if (status.OutletNames.Count == 0 && status.OutletStates.Count == 0)
        {
            return null;
        }

        return status;
    }

    private static string getXmlValue(XElement root, string tag)
    {
        // A missing tag becomes an empty string, so the list parsers produce no items instead of
        // failing on null.
        return root.Element(tag)?.Value?.Trim() ?? String.Empty;
    }

    private static List<string> parseStates(string states)
    {
        // Empty input gives an empty list; otherwise "1, 0 ,1" gives ["1","0","1"].
        return states == String.Empty ? new List<string>() : states.Split(',').Select(s => s.Trim()).ToList();
    }

    private static WattBoxMode parseMode(string value)
    {
        // Any value that matches none of the three mode constants maps to unknown.
        return value == cpDisabled ? WattBoxMode.disabled : value == cpEnabled ? WattBoxMode.enabled : value == cpResetOnly ? WattBoxMode.resetOnly : WattBoxMode.unknown;
    }

    /// <summary>
    /// CallerMemberName supplies the calling method's name, which is used as the log prefix.
    /// </summary>
    private static string methodInfo([CallerMemberName] string memberName = "")
    {
        return memberName;
    }
}
