/*
 * The base of a driver platform. It keeps the host's creation args, switches debug tracing by
 * flag file and hands the console to the platform through handleDebug, runs the host's apply
 * steps (setup errors are checked at begin), builds and reads the setup fields, and pairs devices
 * with the host, pairing them again on restart. The licence id is kept as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK;

public abstract class CPLLCSDKPlatform : IDisposable {

    protected const string Address_Key = "addresses";
    protected const string addressName = "Aten units";
    protected const string addressIP = "IP address[:port], separated by space, comma or semicolon";
    protected const string Login_Key = "login";
    protected const string Login_Visible = "Login";
    protected const string Login_IP = "user name";
    protected const string Login_Instructions = "The user name of the units' telnet login.";
    protected const string Password_Key = "password";
    protected const string Password_Visible = "Password";
    protected const string Password_IP = "password";
    protected const string Password_Instructions = "The password of the units' telnet login.";
    protected const string Polling_Visible = "Polling seconds";

    public Action<string> onConsole;

    private readonly DriverControllerCreationArgs _args;
    private readonly SOLNOTECBaseDevice _device;
    private readonly string _module;
    private readonly string _licenseID;
    private readonly SOLNOTECDebugSwitch _debug;
    /// <summary>
    /// This maps device ID to its extension. Every access holds its lock, and the host's Devices
    /// mirrors it outside the lock.
    /// </summary>
    private readonly Dictionary<string, IPlatformExtension> _paired = [];
    /// <summary>
    /// beginPlatform(true) replaces this object, so a reference taken earlier from configText() no
    /// longer sees later setup.
    /// </summary>
    private CPLLCSDKConfigText _text;

    protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string module, string licenseID) {
        this._args = args;
        this._device = device;
        this._module = module;
        this._licenseID = licenseID;
        this._text = new CPLLCSDKConfigText(args.Configuration);
        // The handler ignores the flag value it is given and rebuilds the console from
        // _debug.isOn.
        this._debug = new SOLNOTECDebugSwitch(GetType().Assembly, module, false) {
            onChanged = _ => handleDebug(),
            onException = onException,
        };
        // Start runs after the handlers are assigned, so any change it reports already reaches
        // handleDebug.
        this._debug.Start();
    }

    /// <summary>
    /// A missing value, an unparsable value or "false" all give false. "true" in any case gives
    /// true.
    /// </summary>
    public bool useNativePower => bool.TryParse(this._text.getString(CPLLCSDKConfigText.nativePowerName), out var on) && on;

    /// <summary>
    /// The IDs are copied and cleared under the lock, and the host is told afterwards, so its
    /// callbacks never run while the lock is held.
    /// </summary>
    public virtual void Dispose() {
        this._debug.Dispose();
        List<string> ids;
        lock (this._paired) {
            ids = this._paired.Keys.ToList();
            this._paired.Clear();
        }
        foreach (var id in ids) {
            this._args.Devices.Remove(id);
            this._args.onRemoved?.Invoke(id);
        }
    }

    // The console is the debug log while tracing is on, and nothing while it is off.
    protected virtual void handleDebug() {
        // handleDebug is virtual, so a derived platform can extend it and pass the console on
        // after it changes.
        this.onConsole = this._debug.isOn ? message => this._debug.Log(message) : null;
    }

    protected void useApply(Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> apply) {
        // This replaces any earlier onApply. At Begin the errors are cleared and revalidated
        // before the derived step sees Begin; every other step passes straight through.
        this._args.Configuration.onApply = (ac, past) => {
            if (ac == DataDrivenConfigurationController.ApplyConfigurationAction.Begin) {
                configTextAPI().Clear();
                this._text.validate(configTextAPI());
            }
            apply(ac, past);
        };
    }

    /// <summary>
    /// Only the action decides the result, and past plays no part.
    /// </summary>
    protected bool isLinkStep(DataDrivenConfigurationController.ApplyConfigurationAction ac, string past) {
        return ac == DataDrivenConfigurationController.ApplyConfigurationAction.Link;
    }

    /// <summary>
    /// validate runs before the apply callback at Begin. Fields defined on a text rebuilt during
    /// Begin are therefore first checked at the next Begin.
    /// </summary>
    protected void beginPlatform(bool clear) {
        if (clear) {
            this._text = new CPLLCSDKConfigText(this._args.Configuration);
        }
    }

    protected void endPlatform() {
        // The polling value is only seeded when absent. With default 30 and no stored value, "30"
        // is written.
        this._args.Configuration.Values.TryAdd(CPLLCSDKConfigText.pollingName, this._text.getPollingSeconds(null).ToString());
    }

    protected CPLLCSDKConfigText configText() => this._text;

    // The host's setup errors by field name.
    protected IDictionary<string, string> configTextAPI() => this._args.Configuration.Errors;

    protected void onError(string message) {
        CrestronConsole.PrintLine($"{this._module}: {message}");
    }

    protected void onInvalidIP(string ip) {
        onError($"{ip} does not answer.");
        // This overwrites any "is required." message that validate put on the addresses field.
        configTextAPI()[Address_Key] = $"{ip} does not answer.";
    }

    protected void onInvalidLogin(string ip) {
        onError($"{ip} refused the login.");
        // The message lands only on the fields that errorsOn named, and on none if errorsOn was
        // never called.
        Data.CPLLCIO.invalidUsernamePassword(configTextAPI(), this._text);
    }

    protected void onException(string why, Exception ex) {
        // GetBaseException reports the innermost exception. A null exception prints an empty
        // message.
        CrestronConsole.PrintLine($"{this._module}: {why}: {ex?.GetBaseException().Message}");
    }

    protected bool filterPairedDevice(SOLNOTECBaseDevice device) {
        lock (this._paired) {
            // A null device or a null ID counts as not paired.
            return device?.ID != null && this._paired.ContainsKey(device.ID);
        }
    }

    /// <summary>
    /// A repeated ID replaces its earlier extension in both maps, and onPaired fires again each
    /// time.
    /// </summary>
    protected void establishPairedDevice(IPlatformExtension extension, SOLNOTECBaseDevice device, DeviceUxCategory category) {
        lock (this._paired) {
            this._paired[device.ID] = extension;
        }
        this._args.Devices[device.ID] = extension;
        this._args.onPaired?.Invoke(device.ID, extension);
    }

    protected void onEnd() {
        onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(onEnd)} {this._args.Devices.Count} paired");
    }

    protected internal void onUpdate(SOLNOTECBaseDevice device) {
        this._args.onUpdated?.Invoke(device.ID, device);
    }

    /// <summary>
    /// The default returns the old extension, so a restart pairs nothing anew.
    /// </summary>
    protected virtual IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device) => old;

    protected virtual void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device) {
        // The comparison is by reference: handing back the same object skips re-pairing.
        if (fresh != old) {
            establishPairedDevice(fresh, device, DeviceUxCategory.PowerController);
        }
    }

    // What a paired device calls when the host asks it to be paired again.
    internal Action _restart() => () => {
        // The snapshot lets establishPairedDevice write to _paired during the loop without
        // changing the collection being walked.
        List<IPlatformExtension> paired;
        lock (this._paired) {
            paired = this._paired.Values.ToList();
        }
        foreach (var old in paired) {
            // old.Device is read twice. For a paired model, each read calls its model function
            // again.
            onPairedAgain(old, pairAgain(old, old.Device), old.Device);
        }
    };
}
