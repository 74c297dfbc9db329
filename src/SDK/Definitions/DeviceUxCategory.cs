/*
 * The kind of control the controller shows for a paired device.
 */
namespace SOLNOTEC.SDK.Definitions;

public enum DeviceUxCategory {
    PowerController
}
