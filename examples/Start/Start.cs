/*
 * Starts the driver as the host does: creates the host stand-in's creation args, constructs the
 * Platform, fills the setup fields from the command line, runs the apply steps and prints what the
 * platform reports. Then typed lines act on the first paired device until quit.
 * Usage: Start <addresses> <login> <password> [polling seconds] [native power on|off]
 * Commands: on N, off N, toggle N, cycle N, states, quit
 */
using System;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Aten.Platform;

public static class Start
{
    public static void Main(string[] args)
    {
        // The callbacks are set before the platform is built so that any pairing, update or
        // removal it reports from then on is printed.
        var host = new DriverControllerCreationArgs();
        host.onPaired = (id, device) => Console.WriteLine($"paired {id} as {device.GetType().Name}");
        host.onUpdated = (id, device) => Console.WriteLine($"updated {id}: {describe(device)}");
        host.onRemoved = id => Console.WriteLine($"removed {id}");
        var platform = new Platform(host, new DriverImplementationResources());
        // The fields follow the order of the command-line arguments. If fewer arguments are given,
        // the later fields stay unset; arguments after the fifth are ignored.
        string[] fields = { "addresses", "login", "password", "pollingSeconds", "nativePower" };
        for (int i = 0; i < fields.Length && i < args.Length; i++)
        {
            // The fifth argument becomes "true" only when it is exactly "on", and "false" for
            // anything else. For example, "ON" gives "false".
            host.Configuration.Values[fields[i]] = i == 4 ? (args[i] == "on").ToString().ToLowerInvariant() : args[i];
        }
        host.Configuration.Apply();
        // The errors are read after Apply, so they show what the apply steps found in the values
        // written above.
        foreach (var error in host.Configuration.Errors)
        {
            Console.WriteLine($"setup error {error.Key}: {error.Value}");
        }
        string line;
        // The loop ends at the end of input or at a line that is "quit" once the surrounding
        // spaces are trimmed.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Commands act only on the first device the host's collection yields.
            object paired = host.Devices.Values.FirstOrDefault();
            if (words.Length == 0 || paired == null)
            {
                Console.WriteLine(paired == null ? "no paired device yet" : "");
                continue;
            }
            if (words[0] == "states")
            {
                foreach (var device in host.Devices)
                {
                    Console.WriteLine($"{device.Key}: {describe(device.Value)}");
                }
                continue;
            }
            // A missing or non-numeric number becomes 0. For a relay list, 0 fails the range check
            // below, so such a line prints nothing.
            int number = words.Length > 1 && int.TryParse(words[1], out var n) ? n : 0;
            if (paired is CPLLCSDKPairedModel model)
            {
                // A bank is found by its label number, not its position. "on 3" picks the bank
                // labelled 3, wherever it sits in the list.
                var bank = ((SOLNOTECPowerControllerDevice)model.Device).Capabilities.powerBankContainer.banks
                    .FirstOrDefault(b => b.Capabilities.deviceComponentLabel.number == number)?.Capabilities.powerBank;
                // An unknown word, an unmatched bank or a callback the bank never set all give a
                // null action.
                Action act = words[0] switch { "on" => bank?.onOn, "off" => bank?.onOff, "toggle" => bank?.onToggle, "cycle" => bank?.onCyclePower, _ => null };
                Console.WriteLine(act == null ? "unknown outlet or command" : $"{words[0]} outlet {number}");
                act?.Invoke();
            }
            else if (paired is CPLLCSDKPairedListRelays list && number > 0 && number <= list.Relays.Length)
            {
                // toggle inverts the relay's current state, and an empty slot counts as off. Any
                // word other than "on" or "toggle" means off.
                bool on = words[0] == "toggle" ? !(list.Relays[number - 1]?.isOn ?? false) : words[0] == "on";
                // Because of the short-circuit, "cycle" is rejected before press runs. press
                // returns false for an empty slot.
                Console.WriteLine(words[0] != "cycle" && list.press(number - 1, on) ? $"{(on ? "on" : "off")} outlet {number}" : "unknown outlet or command");
            }
        }
        platform.Dispose();
    }

    private static string describe(object device)
    {
        // A model is unwrapped to its device, so the power-controller case below also covers
        // paired models.
        if (device is CPLLCSDKPairedModel model) device = model.Device;
        if (device is CPLLCSDKPairedListRelays list)
        {
            return string.Join(", ", list.Relays.Where(r => r != null).Select(r => $"{r.Name} {(r.isOn ? "on" : "off")}"));
        }
        if (device is SOLNOTECPowerControllerDevice power)
        {
            return (power.isAvailable ? "online: " : "offline: ") + string.Join(", ", power.Capabilities.powerBankContainer.banks
                .Select(b => $"{b.Capabilities.deviceComponentLabel.text} {(b.Capabilities.powerBank.isOn ? "on" : "off")}"));
        }
        // Anything else falls back to ToString, and null stays null.
        return device is SOLNOTECBaseDevice basic ? $"{basic.Name} {(basic.isAvailable ? "online" : "offline")}" : device?.ToString();
    }
}
