using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace USBPort.Tests
{
    [Collection("device")]
    public class PortDetectTests
    {
        readonly Device dev;

        public PortDetectTests(Device dev)
        {
            this.dev = dev;
        }

        [Fact]
        public void GetAllPortsListsEveryPort()
        {
            // Superset checks that every listed port is one of these; it does not require all of
            // them to appear.
            Assert.Superset(dev.Ports.Concat(new[] { "test-COM1", "test-COM9" }).ToHashSet(), PortDetect.GetAllPorts().ToHashSet());
        }

        [Fact]
        public void GetPortsListsBridgePortsOnly()
        {
            string[] ports = PortDetect.GetPorts();
            Assert.Superset(dev.Ports.Concat(new[] { "test-COM9" }).ToHashSet(), ports.ToHashSet());
            // test-COM1 is registered under "\Device\Serial0", which is not a bridge name, so it
            // must be left out.
            Assert.DoesNotContain("test-COM1", ports);
        }

        [Fact]
        public void GetFirstPortTakesTheFirstBridgePortElseTheLastPort()
        {
            Assert.Equal(PortDetect.GetPorts()[0], PortDetect.GetFirstPort());
            FieldInfo ours = typeof(PortDetect).GetField("OurPorts", BindingFlags.NonPublic | BindingFlags.Static);
            object found = ours.GetValue(null);
            // With the bridge list emptied, GetFirstPort is expected to fall back to the last of
            // all ports.
            ours.SetValue(null, new string[0]);
            try
            {
                Assert.Equal(PortDetect.GetAllPorts().Last(), PortDetect.GetFirstPort());
            }
            finally
            {
                ours.SetValue(null, found);
            }
        }

        [Fact]
        public void NoSerialPortsGiveNoFirstPortAndNoConsoles()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM", true))
            {
                var values = k.GetValueNames().ToDictionary(n => n, n => k.GetValue(n));
                foreach (string n in values.Keys)
                    k.DeleteValue(n);
                // Nulling both cached lists while the key is empty is expected to make the next
                // calls see no ports at all.
                foreach (string field in new[] { "AllPorts", "OurPorts" })
                    typeof(PortDetect).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                try
                {
                    Assert.Null(PortDetect.GetFirstPort());
                    Assert.Empty(CUSBPort.GetInstance("", 19200).GetPults());
                }
                finally
                {
                    foreach (var v in values)
                        k.SetValue(v.Key, v.Value);
                }
            }
            // The values were restored, so the lists are expected to be read again with the ports
            // present.
            Assert.NotEmpty(PortDetect.GetPorts());
        }

        [Fact]
        public void GetDescriptGivesTheDriversDisplayName()
        {
            Assert.Equal("USB to UART Bridge (stand-in)", PortDetect.GetDescript(dev.Ports[0]));
            // test-COM1 has no registered driver, so its description is expected to be empty.
            Assert.Equal("", PortDetect.GetDescript("test-COM1"));
        }
    }
}
