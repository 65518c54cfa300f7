/*
 * One status snapshot kept in public fields; strings start empty and lists start empty, so readers
 * never meet null unless they assign it.
 */
using SOLNOTEC.Devices;
using System.Collections.Generic;

internal sealed class DeviceStatus
{
    public string Hostname = string.Empty;
    public string Firmware = string.Empty;
    public string Serial = string.Empty;
    public string Description = string.Empty;
    public List<string> OutletNames = new List<string>();
    public List<bool> OutletStates = new List<bool>();
    public List<WattBoxMode> Modes = new List<WattBoxMode>();
}
