/*
 * A device paired with the host as a list of relay buttons, one row per relay: pressing a row's
 * button switches its relay on or off, and the row names go to the host with refreshNames.
 * restart asks the platform to pair its devices again.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK;

public class CPLLCSDKPairedListRelays : IPlatformExtension {

    private readonly CPLLCSDKPlatform _owner;
    private readonly Action _restart;

    public CPLLCSDKPairedListRelays(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, string item, int rows, Action restart,
        string[] names, bool namesFromDevice) {
        this._owner = owner;
        this.Device = device;
        this.Item = item;
        this._restart = restart;
        this.namesFromDevice = namesFromDevice;
        this.Relays = new SOLNOTECRelayDevice[rows];
        this.Names = new string[rows];
        names?.CopyTo(this.Names, 0);
    }

    public SOLNOTECBaseDevice Device { get; }
    public string Item { get; }
    public bool namesFromDevice { get; }
    public SOLNOTECRelayDevice[] Relays { get; }
    public string[] Names { get; }

    public void setRelay(int index, SOLNOTECRelayDevice relay) {
        this.Relays[index] = relay;
    }

    // Returns whether the row's name changed; with namesFromDevice the relay's own name is shown.
    public bool setDeviceName(int index, string name) {
        var shown = this.namesFromDevice ? this.Relays[index]?.Name ?? name : name;
        if (this.Names[index] == shown) {
            return false;
        }
        this.Names[index] = shown;
        return true;
    }

    public void refreshNames() {
        this._owner.onUpdate(this.Device);
    }

    // The host's button press: on closes the row's relay, off opens it.
    public bool press(int index, bool on) {
        var relay = index >= 0 && index < this.Relays.Length ? this.Relays[index] : null;
        if (relay == null) {
            return false;
        }
        if (on) {
            relay.setClose();
        }
        else {
            relay.setOpen();
        }
        return true;
    }

    public void restart() => this._restart?.Invoke();
}
