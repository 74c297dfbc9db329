/*
 * The debug switch turns tracing on when its flag file appears in the host's flag folder and off
 * when it goes, at its own 30-second check.
 */
using System.IO;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class DebugSwitchTests
    {
        [Fact]
        public void flagFileSwitchesTracingOnAndItsRemovalOff()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string was = CrestronHost.FlagFolder;
            CrestronHost.FlagFolder = folder;
            Assembly assembly = typeof(SOLNOTECDebugSwitch).Assembly;
            string flag = Path.Combine(folder, "flag_debug_" + assembly.GetName().Name);
            File.WriteAllText(flag, "");
            var debug = new SOLNOTECDebugSwitch(assembly, "Aten", false);
            try
            {
                debug.Start();
                Assert.True(debug.isOn);
                File.Delete(flag);
                Assert.True(Host.waitFor(() => !debug.isOn, 32));
            }
            finally
            {
                debug.Dispose();
                CrestronHost.FlagFolder = was;
            }
        }
    }
}
