/*
 * Base for power drivers that keeps outlet groups by Id and routes the platform's pairing
 * callbacks to them. The groups call the internal wrappers to reach base members, and each wrapper
 * logs and then forwards. On re-pairing, pairAgain rebuilds through the matching group's _reset
 * under _lock, and onPairedAgain hands the fresh extension back through _update. Dispose sets
 * _stopping first so that in-flight work quits, then stops every group's timers before base
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;
using Crestron.DeviceDrivers.SDK;

namespace SOLNOTEC.SDK.Platform.Power;

public abstract class CPLLCSDKPowerPlatform : CPLLCSDKPlatform {

    /// <summary>
    /// Read by the outlet groups without a lock to drop writes, updates and cycles once disposal
    /// starts.
    /// </summary>
    internal volatile bool _stopping;
    /// <summary>
    /// Guarded by locking on the dictionary itself, which is separate from _lock.
    /// </summary>
    private readonly Dictionary<string, CPLLCSDKPowerOutlets> _outlets_by_id = [];
    /// <summary>
    /// Shared with the groups' read, so pairing and re-pairing never build a device at the same
    /// time.
    /// </summary>
    internal readonly object _lock = new object();

    protected CPLLCSDKPowerPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string module, string licenseID)
        : base(args, resources, device, module, licenseID) {
    }

    public override void Dispose() {
        this.onConsole?.Invoke($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(Dispose)}()");
        this.stopping();
        // Iterates over a copy, so each stop runs outside the map lock.
        foreach (var o in this._outlets()) {
            o.stop();
        }
        base.Dispose();
    }

    protected void stopping() {
        this.onConsole?.Invoke($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(stopping)}()");
        this._stopping = true;
    }

    internal void establish(CPLLCSDKPowerOutlets o) {
        this.onConsole?.Invoke($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(establish)} {o.Id}");
        lock(this._outlets_by_id) {
            this._outlets_by_id[o.Id] = o;
        }
    }

    private List<CPLLCSDKPowerOutlets> _outlets() {
        this.onConsole?.Invoke($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(_outlets)}()");
        lock(this._outlets_by_id) {
            return this._outlets_by_id.Values.ToList();
        }
    }

    private CPLLCSDKPowerOutlets _find(SOLNOTECBaseDevice device) {
        this.onConsole?.Invoke($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(_find)} {device?.ID}");
        // A null device or a null ID returns null without touching the map.
        if (device?.ID == null) {
            return null;
        }
        CPLLCSDKPowerOutlets value;
        lock(this._outlets_by_id) {
            this._outlets_by_id.TryGetValue(device.ID, out value);
        }
        return value;
    }

    internal Action<string> _console() {
        return this.onConsole;
    }

    internal bool filterPairedDevice(string id) {
        this.onConsole?.Invoke($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(filterPairedDevice)} {id}");
        // The base filter is given a bare device that carries only the ID.
        return base.filterPairedDevice(new SOLNOTECBaseDevice { ID = id });
    }

    internal void establishPairedDevice(IPlatformExtension platformExtension, SOLNOTECBaseDevice device) {
        this.onConsole?.Invoke($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(establishPairedDevice)} {device?.ID}");
        base.establishPairedDevice(platformExtension, device, DeviceUxCategory.PowerController);
    }

    internal void onEnd() {
        this.onConsole?.Invoke($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(onEnd)}()");
        base.onEnd();
    }

    internal void onUpdate(SOLNOTECBaseDevice device) {
        this.onConsole?.Invoke($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(onUpdate)} {device?.ID}");
        base.onUpdate(device);
    }

    internal void onException(string why, Exception ex) {
        this.onConsole?.Invoke($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(onException)} {why}");
        base.onException(why, ex);
    }

    protected override IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device) {
        this.onConsole?.Invoke($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(pairAgain)} {device?.ID}");
        try {
            // Only the two extension kinds built by the groups are rebuilt here; other kinds, a
            // device with no matching group, or an exception fall through to base.pairAgain.
            if (old is CPLLCSDKPairedListRelays || old is CPLLCSDKPairedModel) {
                lock (this._lock) {
                    var o = this._find(device);
                    if (o != null)
                        return o._reset();
                }
            }
        }
        catch (Exception ex) {
            base.onException($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(pairAgain)}", ex);
        }
        return base.pairAgain(old, device);
    }

    protected override void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device) {
        this.onConsole?.Invoke($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(onPairedAgain)} {device?.ID}");
        try {
            base.onPairedAgain(old, fresh, device);
            var o = this._find(device);
            // When no group matches the device, nothing is updated.
            o?._update(fresh);
        }
        catch (Exception ex) {
            base.onException($"{nameof(CPLLCSDKPowerPlatform)}.{nameof(onPairedAgain)}", ex);
        }
    }
}
