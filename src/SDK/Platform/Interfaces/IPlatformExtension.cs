/*
 * What the platform hands the controller for each paired device: the device it shows, and the
 * definitions the pairing uses.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform.Interfaces;

public interface IPlatformExtension {

    SOLNOTECBaseDevice Device { get; }
}
