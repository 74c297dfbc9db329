/*
 * A device paired with the host as a model of its category (a native power controller): the host
 * reads the device from it and switches through the device's own callbacks. restart asks the
 * platform to pair its devices again.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK;

public class CPLLCSDKPairedModel : IPlatformExtension {

    private readonly Func<CPLLCSDKPairedModel, SOLNOTECBaseDevice> _device;
    private readonly Action _restart;

    public CPLLCSDKPairedModel(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, DeviceUxCategory category,
        Func<CPLLCSDKPairedModel, SOLNOTECBaseDevice> model, Action restart) {
        this.Category = category;
        this._device = model;
        this._restart = restart;
    }

    public DeviceUxCategory Category { get; }

    public SOLNOTECBaseDevice Device => this._device(this);

    public void restart() => this._restart?.Invoke();
}
