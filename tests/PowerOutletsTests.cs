/*
 * CPLLCSDKPowerOutlets built as Platform builds it, over the driver's own outlet objects: paired
 * as a native power controller or as a relay list, publishing outlet states and sending changes.
 */
using System.Collections.Concurrent;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Platform.Power;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class PowerOutletsTests
    {
        private static CPLLCSDKPowerOutlets outlets(Host host, AtenOutlet[] list, ConcurrentQueue<string> sent)
        {
            // The change callback talks to no device. It queues "number:state" so tests can see
            // each change that would be sent. Pairing lands in host.args.Devices under the item id
            // "item_127_0_0_1", and the initializers mark the outlets always online, number them
            // from the outlet and do not take names from the device.
            return new CPLLCSDKPowerOutlets(host.platform, "item_127_0_0_1", "Aten units", () => list,
                (outlet, state) => sent.Enqueue($"{outlet.Number}:{state}"))
            {
                Item = "Aten units",
                Rows = 48,
                namesFromDevice = false,
                isOnline = () => true,
                number = outlet => outlet.Number
            };
        }

        [Fact]
        public void nativePowerPairsAPowerControllerWhoseBanksSwitchOutlets()
        {
            var host = new Host(nativePower: true);
            var aten = new SOLNOTECAten();
            var list = new[] { new AtenOutlet(aten, 1), new AtenOutlet(aten, 2) };
            var sent = new ConcurrentQueue<string>();
            var power = outlets(host, list, sent);
            // With nativePower set, read() pairs a model wrapping a power controller device. It
            // has one bank per outlet, labelled with the outlet numbers 1 and 2 in list order.
            Assert.True(power.read());
            var device = (SOLNOTECPowerControllerDevice)Assert.IsType<CPLLCSDKPairedModel>(host.args.Devices["item_127_0_0_1"]).Device;
            var banks = device.Capabilities.powerBankContainer.banks;
            Assert.Equal(new[] { 1, 2 }, banks.Select(b => b.Capabilities.deviceComponentLabel.number));

            // Turning bank 2 on queues "2:True" through the change callback, and the test waits
            // for it instead of checking at once.
            banks[1].Capabilities.powerBank.onOn();
            Assert.True(Host.waitFor(() => sent.Contains("2:True")));
            // The bank shows on only after the outlet itself changes and changed is called. That
            // call also sends the host an update for the item.
            list[1].isOn = true;
            power.changed(list[1]);
            Assert.True(banks[1].Capabilities.powerBank.isOn);
            Assert.Contains("item_127_0_0_1", host.updates);

            // With a one-second cycle delay, cycling bank 1 first sends off and then sends on
            // again within three seconds.
            banks[0].Capabilities.powerBank.cyclePowerDelay = 1;
            banks[0].Capabilities.powerBank.onCyclePower();
            Assert.True(Host.waitFor(() => sent.Contains("1:False")));
            Assert.True(Host.waitFor(() => sent.Contains("1:True"), 3));
        }

        [Fact]
        public void relayListPairsRowsWhoseButtonsSwitchOutletsAndPairsAgain()
        {
            var host = new Host();
            var aten = new SOLNOTECAten();
            var list = new[] { new AtenOutlet(aten, 1), new AtenOutlet(aten, 3) };
            var power = outlets(host, list, new ConcurrentQueue<string>());
            // Without nativePower the pairing is a relay list indexed by outlet number minus one.
            // Outlet 3 sits at 2, and position 1 (outlet 2) has no outlet, so pressing it returns
            // false.
            Assert.True(power.read());
            var tile = Assert.IsType<CPLLCSDKPairedListRelays>(host.args.Devices["item_127_0_0_1"]);
            Assert.Same(list[1], tile.Relays[2]);
            Assert.Equal("Outlet 3", tile.Names[2]);
            Assert.True(tile.press(2, true));
            Assert.False(tile.press(1, true));

            list[0].isOn = true;
            power.changed(list[0]);
            Assert.Contains("item_127_0_0_1", host.updates);

            // restart pairs a new tile that replaces the old one in Devices, and power.Tile
            // follows the new one. Disposing the platform removes every paired device.
            tile.restart();
            Assert.NotSame(tile, host.args.Devices["item_127_0_0_1"]);
            Assert.Same(host.args.Devices["item_127_0_0_1"], power.Tile);
            host.platform.Dispose();
            Assert.Empty(host.args.Devices);
        }
    }
}
