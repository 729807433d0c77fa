using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USBPort.Tests
{
    /// <summary>
    /// Ports of the tests' own in the registry, then the console stand-in (PultStub) on the shipped
    /// pults.txt, before the first PortDetect call of the run: PortDetect scans once per process.
    /// </summary>
    public sealed class Device : IDisposable
    {
        public const string Dev34 = "MONITOR#000000034", DevAD57 = "MONITOR#00000AD57", Dev51 = "MONITOR#000000051";
        const string SerialComm = @"HARDWARE\DEVICEMAP\SERIALCOMM";
        public readonly List<string> Ports = new List<string>();
        readonly List<string> requests = new List<string>();
        readonly Process stub;

        public Device()
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(SerialComm))
            {
                k.SetValue(@"\Device\Serial0", "test-COM1");
                k.SetValue(@"\Device\slabser9", "test-COM9");
            }
            stub = Process.Start(new ProcessStartInfo("mono", "PultStub.exe pults.txt")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            string line;
            while ((line = stub.StandardOutput.ReadLine()) != "Stand-in ready, Enter stops it.")
                Ports.Add(line.Substring(line.IndexOf(" on ") + 4));
            new System.Threading.Thread(() =>
            {
                string request;
                while ((request = stub.StandardOutput.ReadLine()) != null)
                    if (request.Contains(" < "))
                        lock (requests) requests.Add(request);
            }) { IsBackground = true }.Start();
        }

        /// <summary>The last request the stand-in received.</summary>
        public string LastRequest
        {
            get { lock (requests) return requests[requests.Count - 1]; }
        }

        /// <summary>A new instance on the ports.</summary>
        public CUSBPort Open(string ports)
        {
            return CUSBPort.GetInstance(ports, 19200);
        }

        /// <summary>Both consoles, with the device map set as a caller of SetPultByPager sets it.</summary>
        public CUSBPort Open()
        {
            CUSBPort usb = Open(string.Join(";", Ports));
            usb.SetPultByPager(new Dictionary<string, string>
            {
                { Dev34, "PM_Pult#0001" }, { DevAD57, "PM_Pult#0001" }, { Dev51, "PM_Pult#0002" }
            });
            return usb;
        }

        public void Dispose()
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(SerialComm))
            {
                k.DeleteValue(@"\Device\Serial0", false);
                k.DeleteValue(@"\Device\slabser9", false);
            }
            stub.StandardInput.Close();
            stub.WaitForExit(5000);
        }
    }

    [CollectionDefinition("device")]
    public class DeviceCollection : ICollectionFixture<Device> { }
}
