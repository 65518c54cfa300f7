/*
 * Keeps a telnet session to a device logged in. Connect opens an auto-reconnecting TCP link, and
 * onReceive strips telnet negotiation bytes and answers them. The remaining text is split into
 * lines, and the login is driven by answering username and password prompts until a success or
 * failure message appears. After login, every non-empty line goes to LineReceived, and SendLine
 * writes CRLF-terminated ASCII commands. Each link or relink resets the login progress, but a
 * failed login stays remembered until the next Connect: LoginFailed is raised once and the
 * connection is torn down on a thread-pool thread.
 */
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal sealed class WattBoxTcpClient : IDisposable
{
    /// <summary>
    /// Telnet command and option codes used by the negotiation parser and by negotiate.
    /// </summary>
    private const byte TelnetIac = 255;
    private const byte TelnetWill = 251;
    private const byte TelnetWont = 252;
    private const byte TelnetDo = 253;
    private const byte TelnetDont = 254;
    private const byte TelnetSubnegotiationBegin = 250;
    private const byte TelnetSubnegotiationEnd = 240;
    private const byte TelnetOptionEcho = 1;
    private const byte TelnetOptionSuppressGoAhead = 3;

    private const string LineTerminator = "\r\n";
    /// <summary>
    /// Both texts are matched as case-insensitive substrings of each received line, but only while
    /// not logged in.
    /// </summary>
    private const string LoginSuccessText = "Successfully Logged In";
    private const string LoginFailureText = "Invalid Login";

    /// <summary>
    /// States of the byte-by-byte telnet parser; the state is kept in a field, so a command split
    /// across two receive calls still parses.
    /// </summary>
    private enum TelnetState
    {
        Data,
        Command,
        Option,
        Subnegotiation,
        SubnegotiationCommand
    }

    public Action<string> LogConsole;
    public Action<string, Exception> LogException;
    public Action LoggedIn;
    public Action LoginFailed;
    public Action Disconnected;
    public Action<string> LineReceived;

    private bool loggedIn;
    private SOLNOTECTcp tcp;
    /// <summary>
    /// Set once the password has been sent; a username prompt arriving after that is taken as
    /// rejected credentials.
    /// </summary>
    private bool passwordSent;
    /// <summary>
    /// Cleared only by Connect, so after a failure, reconnects made by the auto-reconnect no longer
    /// answer prompts.
    /// </summary>
    private bool loginFailed;
    private TelnetState telnetState;
    private byte telnetCommand;
    private readonly object LockAccess = new object();
    private readonly StringBuilder lineBuffer = new StringBuilder();
    private string username = string.Empty;
    private string password = string.Empty;

    /// <summary>
    /// Matches "user:" or "username:", in any case and with optional spaces before the colon. It is
    /// applied to whole lines and to an unterminated trailing prompt.
    /// </summary>
    private static readonly Regex usernamePrompt = new Regex(@"user(name)?\s*:", RegexOptions.IgnoreCase);
    private static readonly Regex passwordPrompt = new Regex(@"password\s*:", RegexOptions.IgnoreCase);

    public bool IsLoggedIn() => loggedIn;

    private void IsLoggedIn(bool value) => loggedIn = value;

    public bool IsConnected()
    {
        return tcp != null && tcp.isConnected;
    }

    public bool Connect(string IPAddress, int Port, string Username, string Password, int Timeout)
    {
        LogConsole?.Invoke($"{methodInfo()} -> IPAddress: {IPAddress}, Port: {Port}, Username: {Username}");

        try
        {
            Disconnect();

            username = Username ?? string.Empty;
            password = Password ?? string.Empty;
            loginFailed = false;

            // Both the first connect and every reconnect go through onLinked, so each fresh
            // session restarts the login. A Timeout below 1 is raised to 1.
            tcp = new SOLNOTECTcp
            {
                onConsole = LogConsole,
                onException = LogException,
                onRx = onReceive,
                onConnected = onLinked,
                onReconnected = onLinked,
                onDisconnected = onUnlinked,
                traceRx = false,
                autoReconnect = true,
                connectTimeout = Math.Max(1, Timeout),
                reconnectDelay = 10
            };
            tcp.enableKeepAlive();

            // If loginFailed is already set when Link returns, the result is true even when the
            // link has dropped, because the failure is reported through LoginFailed.
            if (tcp.Link(IPAddress, Port, true) && (loginFailed || tcp.isConnected))
            {
                return true;
            }

            Disconnect();
        }
        catch (Exception ex)
        {
            LogException?.Invoke($"{methodInfo()}", ex);
        }
        return false;
    }

    public bool SendLine(string line)
    {
        LogConsole?.Invoke($"{methodInfo()} -> line: {line}");
        // Logs the line before sending; the password goes through transmit directly so it never
        // reaches this log.
        return transmit(line);
    }

    private bool transmit(string line)
    {
        try
        {
            if (tcp == null || !tcp.isConnected)
            {
                return false;
            }

            // Every line is ASCII-encoded and ends in CRLF; Encoding.ASCII turns non-ASCII
            // characters into '?'.
            return tcp.TxSend(Encoding.ASCII.GetBytes(line + LineTerminator));
        }
        catch (Exception ex)
        {
            LogException?.Invoke($"{methodInfo()}", ex);
        }
        return false;
    }

    public void Disconnect()
    {
        LogConsole?.Invoke($"{methodInfo()}");

        try
        {
            // The field is cleared and onDisconnected detached before unlinking, so a deliberate
            // disconnect doesn't raise Disconnected and later sends see no connection.
            SOLNOTECTcp current = tcp;
            tcp = null;
            IsLoggedIn(false);

            if (current == null)
            {
                return;
            }

            current.onDisconnected = null;
            current.UnLink();
            current.Dispose();
        }
        catch (Exception ex)
        {
            LogException?.Invoke($"{methodInfo()}", ex);
        }
    }

    public void Dispose()
    {
        Disconnect();
    }

    private void onLinked()
    {
        LogConsole?.Invoke($"{methodInfo()}");

        // Every new session starts with an empty buffer, a fresh parser state and no login
        // progress.
        lock (LockAccess)
        {
            lineBuffer.Clear();
            telnetState = TelnetState.Data;
            passwordSent = false;
            IsLoggedIn(false);
        }
    }

    private void onUnlinked()
    {
        LogConsole?.Invoke($"{methodInfo()}");

        IsLoggedIn(false);
        Disconnected?.Invoke();
    }

    /// <summary>
    /// Decodes one byte per char, strips telnet commands, and gathers all negotiation replies so
    /// they are sent in a single write after the loop.
    /// </summary>
    private void onReceive(byte[] data)
    {
        try
        {
            StringBuilder text = new StringBuilder();
            List<byte> replies = new List<byte>();

            foreach (byte value in data)
            {
                switch (telnetState)
                {
                    case TelnetState.Data:
                        if (value == TelnetIac)
                        {
                            telnetState = TelnetState.Command;
                            continue;
                        }
                        // NUL and CR are dropped so lines split only on LF, which means CRLF and
                        // bare LF endings both work.
                        if (value == 0 || value == 13)
                        {
                            continue;
                        }
                        text.Append((char)value);
                        continue;

                    case TelnetState.Command:
                        // IAC IAC is an escaped data byte 255.
                        if (value == TelnetIac)
                        {
                            text.Append((char)value);
                            telnetState = TelnetState.Data;
                            continue;
                        }
                        // WILL, WONT, DO or DONT: the next byte names the option.
                        if (value >= TelnetWill && value <= TelnetDont)
                        {
                            telnetCommand = value;
                            telnetState = TelnetState.Option;
                            continue;
                        }
                        if (value == TelnetSubnegotiationBegin)
                        {
                            telnetState = TelnetState.Subnegotiation;
                            continue;
                        }
                        // Any other command byte is skipped as a two-byte command.
                        telnetState = TelnetState.Data;
                        continue;

                    case TelnetState.Option:
                        // For example, IAC WILL ECHO (255 251 1) gets the reply IAC DO ECHO (255
                        // 253 1).
                        replies.AddRange(negotiate(telnetCommand, value));
                        telnetState = TelnetState.Data;
                        continue;

                    case TelnetState.Subnegotiation:
                        // The subnegotiation payload is discarded until IAC SE.
                        if (value == TelnetIac)
                        {
                            telnetState = TelnetState.SubnegotiationCommand;
                        }
                        continue;

                    case TelnetState.SubnegotiationCommand:
                        // Only IAC SE ends a subnegotiation; any other byte after IAC goes back to
                        // skipping payload.
                        telnetState = value == TelnetSubnegotiationEnd ? TelnetState.Data : TelnetState.Subnegotiation;
                        continue;
                }
            }

            if (replies.Count > 0)
            {
                tcp?.TxSend(replies.ToArray());
            }

            if (text.Length == 0)
            {
                return;
            }

            List<string> lines = new List<string>();
            string remainder;

            lock (LockAccess)
            {
                lineBuffer.Append(text.ToString());
                string buffered = lineBuffer.ToString();
                // Everything up to the last LF forms complete lines and the rest stays buffered;
                // for example, "a\nb\nPass" yields lines a and b and leaves "Pass".
                int index = buffered.LastIndexOf('\n');
                if (index >= 0)
                {
                    lines.AddRange(buffered.Substring(0, index).Split('\n'));
                    lineBuffer.Remove(0, index + 1);
                }
                remainder = lineBuffer.ToString();
            }

            foreach (string line in lines)
            {
                handleLine(line.Trim());
            }

            // Prompts arrive without a line ending, so the unterminated remainder is checked too.
            // Once answered it is cleared, so the next receive doesn't answer the same prompt
            // again.
            if (remainder.Trim() != string.Empty && handlePrompt(remainder))
            {
                lock (LockAccess)
                {
                    lineBuffer.Clear();
                }
            }
        }
        catch (Exception ex)
        {
            LogException?.Invoke($"{methodInfo()}", ex);
        }
    }

    private void handleLine(string line)
    {
        if (line == string.Empty)
        {
            return;
        }

        LogConsole?.Invoke($"{methodInfo()} -> line: [{line}]");

        // After login, lines go only to LineReceived, and login text matching stops.
        if (IsLoggedIn())
        {
            LineReceived?.Invoke(line);
            return;
        }

        if (line.IndexOf(LoginSuccessText, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            IsLoggedIn(true);
            LoggedIn?.Invoke();
            return;
        }

        if (line.IndexOf(LoginFailureText, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            handleLoginFailure();
            return;
        }

        handlePrompt(line);
    }

    private bool handlePrompt(string text)
    {
        if (IsLoggedIn() || loginFailed)
        {
            return false;
        }

        if (usernamePrompt.IsMatch(text))
        {
            // A username prompt after the password was sent means the device asked again, which is
            // treated as a rejected login.
            if (passwordSent)
            {
                handleLoginFailure();
                return true;
            }

            LogConsole?.Invoke($"{methodInfo()} -> username: {username}");
            SendLine(username);
            return true;
        }

        if (passwordPrompt.IsMatch(text))
        {
            LogConsole?.Invoke($"{methodInfo()} -> password requested");
            passwordSent = true;
            // Uses transmit rather than SendLine, so the password is not logged.
            transmit(password);
            return true;
        }

        return false;
    }

    private void handleLoginFailure()
    {
        LogConsole?.Invoke($"{methodInfo()}");

        // Keeps repeated failure text or repeated prompts from raising LoginFailed more than once.
        if (loginFailed)
        {
            return;
        }

        loginFailed = true;
        LoginFailed?.Invoke();
        // Disconnect runs on a thread-pool thread rather than inside the receive callback that
        // found the failure.
        ThreadPool.QueueUserWorkItem(disconnectCallback);
    }

    private static byte[] negotiate(byte command, byte option)
    {
        switch (command)
        {
            case TelnetWill:
                // Accepts the server's ECHO and SUPPRESS-GO-AHEAD and refuses every other WILL.
                return new byte[] { TelnetIac, (option == TelnetOptionEcho || option == TelnetOptionSuppressGoAhead) ? TelnetDo : TelnetDont, option };
            case TelnetDo:
                // Agrees only to suppress go-ahead on this side and answers WONT to every other
                // DO; WONT and DONT from the server get no reply.
                return new byte[] { TelnetIac, option == TelnetOptionSuppressGoAhead ? TelnetWill : TelnetWont, option };
            default:
                return new byte[0];
        }
    }

    private void disconnectCallback(object state)
    {
        Disconnect();
    }

    private static string methodInfo([CallerMemberName] string memberName = "")
    {
        return memberName;
    }
}
