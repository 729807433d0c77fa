using System.Linq;
using System.Reflection;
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
            Assert.Superset(dev.Ports.Concat(new[] { "test-COM1", "test-COM9" }).ToHashSet(), PortDetect.GetAllPorts().ToHashSet());
        }

        [Fact]
        public void GetPortsListsBridgePortsOnly()
        {
            string[] ports = PortDetect.GetPorts();
            Assert.Superset(dev.Ports.Concat(new[] { "test-COM9" }).ToHashSet(), ports.ToHashSet());
            Assert.DoesNotContain("test-COM1", ports);
        }

        [Fact]
        public void GetFirstPortTakesTheFirstBridgePortElseTheLastPort()
        {
            Assert.Equal(PortDetect.GetPorts()[0], PortDetect.GetFirstPort());
            FieldInfo ours = typeof(PortDetect).GetField("OurPorts", BindingFlags.NonPublic | BindingFlags.Static);
            object found = ours.GetValue(null);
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
        public void GetDescriptGivesTheDriversDisplayName()
        {
            Assert.Equal("USB to UART Bridge (stand-in)", PortDetect.GetDescript(dev.Ports[0]));
            Assert.Equal("", PortDetect.GetDescript("test-COM1"));
        }
    }
}
