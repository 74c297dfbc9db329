/*
 * Adapts a set of relay outlets, supplied through delegates, into one paired device on the owning
 * power platform. Depending on the owner's useNativePower flag, that device is either a power
 * controller with one bank per outlet or a tile that lists the relays. read fetches the outlets
 * and, under the owner's lock, pairs once through _reset and establishPairedDevice; later reads
 * only mark the device available. changed and refresh push outlet state into whichever device was
 * built and publish it through onUpdate. Bank commands run on the thread pool through _send and
 * _write, and power cycles are tracked per outlet number in _powercycles so that a newer command
 * or stop cancels an older cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Platform.Power;

public class CPLLCSDKPowerOutlets {

    /// <summary>
    /// Default cycle delay given to every bank's cyclePowerDelay; the bank's accepted range is 1 to
    /// 300 in steps of 1.
    /// </summary>
    public const int cCycleSeconds = 5;

    /// <summary>
    /// Maps outlet number to its pending power cycle, and every access locks on this dictionary.
    /// Later steps check that the entry is the same object, not just that one exists, so a replaced
    /// or removed entry makes older scheduled steps quit.
    /// </summary>
    private readonly Dictionary<int, PowerCycleOperation> _powercycles = [];

    private readonly CPLLCSDKPowerPlatform _owner;

    // source of outlet relays, then send
    public Func<IEnumerable<SOLNOTECRelayDevice>> outlets;
    /// <summary>
    /// Called from a thread-pool worker, and only with a relay found by its number; when send is
    /// null the write is skipped.
    /// </summary>
    public Action<SOLNOTECRelayDevice, bool> send;

    /// <summary>
    /// Read each time the device is built, refreshed or changed, to set the device's isAvailable.
    /// </summary>
    public Func<bool> isOnline = () => true;

    // device name - the unique name of the power controller device
    public Func<string> name;

    // model name - the model name of paired device
    public Func<string> model;

    // serialNumber - the serial number of paired device
    public Func<string> serialNumber;

    /// <summary>
    /// Outlet number of a relay, used for sorting, command lookup, bank labels and the tile row
    /// (row = number - 1). With the default of -1, _set puts no outlet on any tile row.
    /// </summary>
    public Func<SOLNOTECRelayDevice, int> number = _ => -1;
    /// <summary>
    /// Last non-empty outlet list seen by read; used in place of the delegate's result whenever
    /// that result is empty.
    /// </summary>
    private volatile List<SOLNOTECRelayDevice> _outlets = [];

    public string Item { get; set; } = "一";
    /// <summary>
    /// Tile row count; _reset copies it into _rows, so a later change affects the range check only
    /// after the next reset.
    /// </summary>
    public int Rows { get; set; } = 48;
    /// <summary>
    /// Supplies bank names, bank label text and tile row names.
    /// </summary>
    public Func<SOLNOTECRelayDevice, string> rowName = o => o.Name;
    public bool namesFromDevice { get; set; } = true;

    // fires bankMade just before adding new bank to power device
    public Action<SOLNOTECBaseDevice, SOLNOTECRelayDevice> bankMade;
    // fires if pairing active and bank changed
    public Action<SOLNOTECBaseDevice, SOLNOTECRelayDevice> bankChanged;

    // what system paired with, either a tile or a power controller model
    public CPLLCSDKPairedListRelays Tile => _tile;
    /// <summary>
    /// _reset sets either _tile or _power and clears the other; _update may replace either one
    /// without clearing the other.
    /// </summary>
    private volatile CPLLCSDKPairedListRelays _tile;

    public CPLLCSDKPairedModel PowerController => _power;
    private volatile CPLLCSDKPairedModel _power;

    // what system device assumed
    public bool isPaired => _isPaired;
    /// <summary>
    /// Set only by read, and never cleared in this class.
    /// </summary>
    private volatile bool _isPaired;

    private volatile SOLNOTECBaseDevice _tiledevice;
    private volatile SOLNOTECPowerControllerDevice _powerdevice;
    /// <summary>
    /// Snapshot of Rows taken when the tile was built; _set rejects outlet numbers outside
    /// 1.._rows.
    /// </summary>
    private volatile int _rows;

    /// <summary>
    /// Registers with the owner through establish, keyed by id; a later instance with the same id
    /// replaces this one in the owner's map.
    /// </summary>
    public CPLLCSDKPowerOutlets(CPLLCSDKPowerPlatform owner, string id, string manufacturer, 
        Func<IEnumerable<SOLNOTECRelayDevice>> outlets, Action<SOLNOTECRelayDevice, bool> send) {
        this._owner = owner;
        this.Id = id;
        this.Manufacturer = manufacturer;
        this.outlets = outlets;
        this.send = send;
        owner.establish(this);
    }

    public string Id { get; private set; }
    public string Manufacturer { get; private set; }

    /// <summary>
    /// Returns whether this group is paired. The first check of _isPaired is made without the lock
    /// and repeated inside it, so a read that loses a race returns true without pairing twice.
    /// </summary>
    public bool read(bool publish = true) {
        _owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(read)}({this.Id}), paired = {this._isPaired}");
        try {
            var outlets = _findOutlets();
            // An empty outlet list returns the current state and leaves the cached _outlets as
            // they were.
            if (outlets.Count == 0) {
                return this._isPaired;
            }
            this._outlets = outlets;
            if (this._isPaired) {
                _markAvailable();
                return true;
            }
            // This is the same lock the owner's pairAgain holds while it calls _reset, so two
            // builds never run at once.
            lock (this._owner._lock) {
                if (this._owner._stopping)
                    return false;
                if (this._isPaired)
                    return true;
                // When the base filter accepts the id, the group is marked paired without building
                // a device; _tile and _power stay null, so refresh and changed then do nothing.
                if (this._owner.filterPairedDevice(this.Id)) {
                    this._isPaired = true;
                    return true;
                }

                // create platform extension
                var extension = _reset();
                // _reset filled only the device field matching the extension kind, so this picks
                // that one.
                var tile = extension is CPLLCSDKPairedModel ? this._powerdevice : this._tiledevice;
                this._owner.establishPairedDevice(extension, tile);
                // With publish false, onEnd is not called here.
                if (publish) {
                    this._owner.onEnd();
                }
                // Set only after establishing succeeds; if it throws, the catch returns false and
                // the next read tries again.
                this._isPaired = true;
                return true;
            }
        }
        catch (Exception ex) {
            this._owner.onException($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(read)}", ex);
        }
        return false;
    }

    /// <summary>
    /// Builds a fresh extension from the current outlets, falling back to the cached list. Called
    /// by read and by the owner's pairAgain, both while holding the owner's lock.
    /// </summary>
    internal IPlatformExtension _reset() {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_reset)}({this.Id}), level = {this._owner.useNativePower}");
        var outlets = _findOutlets();
        if (outlets.Count == 0) {
            outlets = this ._outlets;
        }
        if (this._owner.useNativePower) {
            var power  = _createPower(outlets);
            // The lookup delegate returns the same power device whatever it is passed.
            var model  = new CPLLCSDKPairedModel(this._owner, power, DeviceUxCategory.PowerController, _ => power, this._owner._restart());
            this._powerdevice = power;
            this._power  = model;
            this._tile   = null;
            return model;
        }
        else {
            var tile = new SOLNOTECBaseDevice {
                ID = this.Id,
                Name = _name(),
                Manufacturer = this.Manufacturer,
                Model = this.model?.Invoke(),
                SerialNumber = this.serialNumber?.Invoke() ?? String.Empty,
                isAvailable = isOnline(),
            };
            this._rows = this.Rows;
            var list = new CPLLCSDKPairedListRelays(this._owner, tile, this.Item, this.Rows , this._owner._restart(), null, this.namesFromDevice);
            // Each outlet goes through _set, which drops those whose number is outside 1.._rows.
            foreach (var outlet in outlets) {
                _set(list, outlet);
            }
            this._tiledevice = tile;
            this._tile   = list;
            this._power  = null;
            return list;
        }
    }

    /// <summary>
    /// Called from the owner's onPairedAgain; replaces only the extension references, and the
    /// device objects built by _reset stay in place.
    /// </summary>
    internal void _update(IPlatformExtension fresh) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_update)}({this.Id})");
        var tile = fresh as CPLLCSDKPairedListRelays;
        var power = fresh as CPLLCSDKPairedModel;
        if (tile != null) {
            this._tile = tile;
        }
        if (power != null) {
            this._power = power;
        }
    }

    private void _markAvailable() {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_markAvailable)}({this.Id})");
        // The device kind follows whichever extension is present, so only the device that was
        // built is updated.
        var device = this._power != null ? this._powerdevice : _tiledevice;
        // Skipped when already available, so repeated reads do not publish the same update again.
        if (this._owner._stopping || device == null || device.isAvailable == true)
            return;
        device.isAvailable = true;   // marks UI available
        this._owner.onUpdate(device);
    }

    /// <summary>
    /// Creates one bank per outlet, in list order; the list from _findOutlets is already sorted by
    /// number.
    /// </summary>
    private SOLNOTECPowerControllerDevice _createPower(List<SOLNOTECRelayDevice> outlets) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_createPower)}({this.Id}, {outlets.Count})");
        var power = new SOLNOTECPowerControllerDevice {
            ID = this.Id,
            Name = _name(),
            Manufacturer = this.Manufacturer,
            Model = this.model?.Invoke(),
            SerialNumber = this.serialNumber?.Invoke() ?? String.Empty,
            isAvailable = isOnline(),
        };
        var container = power.Capabilities.powerBankContainer;
        container.hasPowerOnSequence = false;
        container.hasSetPowerOnSequence = false;

        foreach (var outlet in outlets) {
            // The closures below capture the number, not the relay, so each command looks up the
            // current relay through _findOutlet when it runs.
            int _outlet = this.number(outlet);
            var bank = new SOLNOTECPowerBankDevice {
                ID = outlet.ID,
                Name = this.rowName(outlet),
                Manufacturer = this.Manufacturer,
                Model = this.model?.Invoke(),
                isAvailable = outlet.isAvailable,
            };
            var capability = bank.Capabilities.powerBank;
            capability.isOn = outlet.isOn;
            capability.numberOfLoads = 1;
            capability.controlMode = SOLNOTECPowerBankControlMode.FullControl;
            capability.hasSetControlMode = false;
            capability.cyclePowerDelay = cCycleSeconds;
            capability.cyclePowerDelayRange = new SOLNOTECRange {
                min = 1,
                max = 300,
                step = 1
            };
            capability.onOn = () => _send(_outlet, true);
            capability.onOff = () => _send(_outlet, false);
            // Reads isOn at call time; an outlet that cannot be found counts as off, so toggling
            // it sends on.
            capability.onToggle = () => _send(_outlet, !_isOn(_outlet));
            capability.onCyclePower = () => _cycle(_outlet, capability);
            var label = bank.Capabilities.deviceComponentLabel;
            label.number = _outlet;
            label.text = this.rowName(outlet);
            // Fires before the bank is added, so handlers see the bank before it is part of the
            // container.
            this.bankMade?.Invoke(bank, outlet);
            container.banks.Add(bank);
         }
        
        return power;
    }
    /// <summary>
    /// Row index is number - 1: with Rows = 48, outlet 1 goes to row 0, outlet 48 to row 47, and
    /// outlet 49 or 0 is dropped.
    /// </summary>
    private void _set(CPLLCSDKPairedListRelays list, SOLNOTECRelayDevice outlet) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_set)}({this.Id}, {outlet.ID}, {outlet.isOn}) - {outlet.Name}");
        var index = this.number(outlet);
        if (index < 1 || index > this._rows) {
            return;
        }
        list.setRelay(index - 1, outlet);
        // Names are refreshed only when setDeviceName returns true.
        if (list.setDeviceName(index - 1, this.rowName(outlet))) {
            list.refreshNames();
        }
    }

    /// <summary>
    /// Rewrites only the device's availability and name, without touching banks or rows.
    /// </summary>
    public void refresh() {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(refresh)}({this.Id})");
        if (this._owner._stopping)
            return;
        try {
            var tile = this._power != null ? this._powerdevice :
                        this._tile != null ? this._tiledevice : null;
            if (tile == null) {
                return;
            }
            tile.isAvailable = isOnline();
            tile.Name = this._name();
            this._owner.onUpdate(tile);
        }
        catch (Exception ex) {
            this._owner.onException($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(refresh)}", ex);
        }
        return;
    }

    public void changed(SOLNOTECRelayDevice outlet) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(changed)}({this.Id}, {outlet?.ID})");
        if (this._owner._stopping || outlet == null) {
            return;
        }
        try {
            var tile = this.Tile;
            // When both extensions are set, the power controller path wins.
            if (this.PowerController != null) {
                // Banks are matched by relay ID; an outlet with no bank is ignored.
                var bank = this._powerdevice?.Capabilities.powerBankContainer.banks.FirstOrDefault(b => b.ID == outlet.ID);
                if (bank == null) {
                    return;
                }
                bank.isAvailable = outlet.isAvailable;
                bank.Capabilities.powerBank.isOn = outlet.isOn;
                bank.Capabilities.deviceComponentLabel.text = this.rowName(outlet);
                this.bankChanged?.Invoke(bank, outlet);
                this._powerdevice.isAvailable = isOnline();
                this._owner.onUpdate(this._powerdevice);
            }
            else if (tile != null) {
                this._set(tile, outlet);
                this._tiledevice.isAvailable = isOnline();
                this._owner.onUpdate(this._tiledevice);
            }
        }
        catch (Exception ex) {
            this._owner.onException($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(changed)}", ex);
        }
    }

    /// <summary>
    /// Disposes every pending cycle timer and empties the map; any cycle worker still queued then
    /// finds no entry and quits.
    /// </summary>
    public void stop() {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(stop)}({this.Id})");
        lock(this._powercycles) {
            foreach (var op in this._powercycles.Values) {
                op.timer?.Dispose();
            }
            this._powercycles.Clear();
        }
    }

    private string _name() {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_name)}({this.Id})");
        // The fallback applies only when name is null or returns null: an Id of "A1" gives "A1
        // Switch".
        return this.name?.Invoke() ?? this.Id + " Switch";
    }

    private void _send(int outlet, bool value) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_send)}({this.Id}, {outlet}, {value})");
        // Cancelling first lets an explicit on or off override a cycle that is still pending; the
        // write then runs off the caller's thread.
        _cancelPowerCycle(outlet);
        ThreadPool.QueueUserWorkItem(_ => _write(outlet, value));
    }

    private void _write(int outlet, bool value) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_write)}({this.Id}, {outlet}, {value})");
        try {
            // Once the owner is stopping, queued writes are dropped; exceptions from send are
            // reported rather than thrown.
            if (this._owner._stopping) {
                return;
            }
            var relay = this._findOutlet(outlet);
            if (relay == null || this.send == null) {
                return;
            }
            this.send(relay, value);
        }
        catch (Exception ex) {
            this._owner.onException($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_write)}", ex);
        }
    }

    private bool _isOn(int outlet) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_isOn)}({this.Id}, {outlet})");
        var relay = this._findOutlet(outlet);
        return relay != null && relay.isOn;
    }

    /// <summary>
    /// Registers a new operation for the outlet, replacing and disposing any older one. Its delay
    /// is at least 1: a cyclePowerDelay of 0 becomes 1.0.
    /// </summary>
    private void _cycle(int outlet, SOLNOTECPowerBank bank) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_cycle)}({this.Id}, {outlet}, ...{bank.cyclePowerDelay})");
        PowerCycleOperation op = new PowerCycleOperation();
        lock(this._powercycles) {
            if (this._powercycles.TryGetValue(outlet, out var current )) {
                current.timer?.Dispose();
            }
            this._powercycles[outlet] = op;
        }
        var delay = Math.Max(1.0, bank.cyclePowerDelay);
        ThreadPool.QueueUserWorkItem(_ => _cycle(outlet, op, delay));
    }

    /// <summary>
    /// Worker step that turns the outlet off and then schedules turning it back on.
    /// </summary>
    private void _cycle(int outlet, PowerCycleOperation op, double delay) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_cycle)}({this.Id}, ..., {delay})");
        if (!_isValidOperation(outlet, op)) {
            return;
        }
        _write(outlet, false);   // force off
        lock (this._powercycles) {
            if (this._owner._stopping)
                return;
            // Checked again after the write, because a command or a newer cycle may have replaced
            // this operation while off was being sent.
            if (!this._powercycles.TryGetValue(outlet, out var check) || check != op)
                return;
            // The timer runs once, after delay, and calls _on.
            op.timer = new SOLNOTECTimer(() => this._on(outlet, op), delay, autoReset: false) {
                onException = this._owner.onException,
            };
        }
    }

    private void _on(int outlet, PowerCycleOperation op) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_on)}({this.Id}, {outlet})");
        // Removing the entry under the lock before writing means a cycle that was cancelled or
        // replaced never turns the outlet back on.
        lock (this._powercycles) {
            if (!this._powercycles.TryGetValue(outlet, out var current) || current != op) {
                return;
            }
            this._powercycles.Remove(outlet);
            op.timer?.Dispose();
        }
        _write(outlet, true);
    }

    private bool _isValidOperation(int outlet, PowerCycleOperation op) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_isValidOperation)}({this.Id}, {outlet})");
        lock (this._powercycles) {
            // True only while this exact operation is still the one registered for the outlet.
            return this._powercycles.TryGetValue(outlet, out var value) && value == op;
        }
    }

    private void _cancelPowerCycle(int outlet) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_cancelPowerCycle)}({this.Id}, {outlet})");
        lock (this._powercycles) {
            if (this._powercycles.TryGetValue(outlet, out var op)) {
                op.timer?.Dispose();
            }
            // Removes the entry even when it has no timer yet, so a worker that has not reached
            // the off step stops at _isValidOperation.
            this._powercycles.Remove(outlet);
        }
    }

    //
    // find outlet with that number
    //
    private SOLNOTECRelayDevice _findOutlet(int outlet) {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_findOutlet)}({this.Id}, {outlet})");
        var outlets = this._findOutlets();
        if (outlets.Count == 0) {
            outlets = this._outlets;
        }
        return outlets.FirstOrDefault(o => this.number(o) == outlet);
    }

    //
    // sorted list of supported outlets
    private List<SOLNOTECRelayDevice> _findOutlets() {
        this._owner._console()?.Invoke($"{nameof(CPLLCSDKPowerOutlets)}.{nameof(_findOutlets)}({this.Id})");
        var outlets  = this.outlets?.Invoke();
        if (outlets != null)
            return outlets.Where(o => o.supportsOn).OrderBy(o => this._number(o)).ToList();
        else
            return [];
    }

    private int _number(SOLNOTECRelayDevice outlet) => this.number(outlet);

    /// <summary>
    /// An object whose reference identifies one cycle; its timer is set only after off has been
    /// sent.
    /// </summary>
    private sealed class PowerCycleOperation {
        public SOLNOTECTimer timer;
    }
}
