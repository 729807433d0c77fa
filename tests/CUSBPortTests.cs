using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace USBPort.Tests
{
    [Collection("device")]
    public class CUSBPortTests
    {
        const string Pult1 = "PM_Pult#0001", Pult2 = "PM_Pult#0002";
        readonly Device dev;

        public CUSBPortTests(Device dev)
        {
            this.dev = dev;
        }

        [Fact]
        public void OpensAndDiscoversConsoles()
        {
            // A port without a console is left out of GetPults.
            CUSBPort usb = dev.Open(dev.Ports[0] + ";test-COM1;" + dev.Ports[1]);
            Assert.Equal(new[] { Pult1, Pult2 }, usb.GetPults());
            Assert.Equal(new[] { Pult1, Pult2 }, usb.GetPultNames());
            Assert.Equal(Pult2, usb.GetOnePultName(dev.Ports[1]));
            Assert.Equal(dev.Ports[1], usb.GetSerialByPortName(dev.Ports[1]).PortName);
            // An empty port string is expected to reach both consoles as well; the order is not
            // fixed then, so the list is sorted before comparing.
            Assert.Equal(new[] { Pult1, Pult2 }, dev.Open("").GetPults().OrderBy(p => p));
        }

        [Fact]
        public void FindsTheConsoleThatReachesADevice()
        {
            CUSBPort usb = dev.Open(string.Join(";", dev.Ports));
            Assert.True(usb.FindDevice(Device.Dev51));
            Assert.Equal(Pult2, usb.GetPultByDev(Device.Dev51));
            // The map set here replaces any search, so GetPultByDev gives Pult1 for Dev34 straight
            // from it.
            usb.SetPultByPager(new Dictionary<string, string> { { Device.Dev34, Pult1 } });
            Assert.Equal(Pult1, usb.GetPultByDev(Device.Dev34));
            Assert.True(usb.GetDecimals(Device.Dev34));
        }

        [Fact]
        public void FindDeviceWaitsPastAConsoleThatFailsFirst()
        {
            CUSBPort usb = dev.Open(string.Join(";", dev.Ports));
            // The first port is renamed to one that does not exist, so that console fails;
            // FindDevice is still expected to find Dev51 through the second.
            usb.GetSerialByPortName(dev.Ports[0]).PortName = "test-gone";
            Assert.True(usb.FindDevice(Device.Dev51));
        }

        [Fact]
        public void SendDataAppendsTheCrcAndRaisesErrors()
        {
            CUSBPort usb = dev.Open();
            var port = usb.GetSerialByPortName(dev.Ports[0]);
            Assert.StartsWith("PM_Pult#0001 $0042 PULT_Name=0001", usb.SendData("PM_Pult#FFFF $0042 Get_Pult_Name CRC=", port));
            Assert.Throws<USBException>(() => usb.SendData("PM_Pult#FFFF $0042 Get_Pult_Name CRC=0000", port));
            Assert.Equal("", usb.SendData("PM_Pult#FFFF $0042 Get_Pult_Name CRC=", null));
        }

        [Fact]
        public void SetPultNameRenamesTheConsole()
        {
            CUSBPort usb = dev.Open();
            // The finally block renames the console back to 0002, because later tests address it
            // as Pult2.
            usb.SetPultName("0C03", Pult2);
            try
            {
                Assert.Contains("PM_Pult#0C03", usb.GetPults());
                Assert.Equal("PM_Pult#0C03", usb.GetOnePultName(dev.Ports[1]));
            }
            finally
            {
                usb.SetPultName("0002", "PM_Pult#0C03");
            }
        }

        [Fact]
        public void SetPultNamesWritesTheNameTable()
        {
            CUSBPort usb = dev.Open();
            // The empty middle name is expected to be dropped, so the request carries the count 2
            // and then "Hall Gate".
            Assert.True(usb.SetPultNames(Pult1, new[] { "Hall", "", "Gate" }));
            Assert.Contains("set_name 2 Hall Gate CRC=", dev.LastRequest);
            Assert.Throws<USBException>(() => usb.SetPultNames(Pult1, new string[0]));
        }

        [Fact]
        public void SetOutputPultSetsAnAlarmOutput()
        {
            Assert.True(dev.Open().SetOutputPult(Pult1, 2, 3, new[] { "Hall", "Gate" }));
            Assert.Contains("set_output_2 3 Hall Gate CRC=", dev.LastRequest);
        }

        [Fact]
        public void SetOnePultTimeSetsBothIntervals()
        {
            dev.Open().SetOnePultTime(Pult1, 10, 30);
            // Both intervals go out as one hex word: 10 = 0x0A in the high byte, then 30 = 0x1E.
            Assert.Contains("Set_Pult_Int=0A1E CRC=", dev.LastRequest);
        }

        [Fact]
        public void SetAutoReqestSwitchesAutoRequests()
        {
            CUSBPort usb = dev.Open();
            usb.SetAutoReqest(Pult1, false);
            usb.SetAutoReqest(Pult1, true);
            // Only the last request can be checked, so the switch goes off and then on, and the
            // "on" form is matched, including its space.
            Assert.Contains("Set_ Req_On CRC=", dev.LastRequest);
        }

        [Fact]
        public void SetRequestOffSilencesTheConsolesMonitors()
        {
            CUSBPort usb = dev.Open();
            // Just below the wrap: SetRequest sends $FFEF, and the next request must be $0000.
            typeof(CUSBPort).GetField("NumPos", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(usb, 65519);
            usb.SetRequest(Pult2, false);
            try
            {
                // GetDecimals is expected to raise USBException when Dev51 never answers.
                Assert.Throws<USBException>(() => usb.GetDecimals(Device.Dev51));
                Assert.Contains(" $0000 info CRC=", dev.LastRequest);
            }
            finally
            {
                // Requests are switched back on even if the asserts fail; the last assert then
                // checks that Dev51 answers again.
                usb.SetRequest(Pult2, true);
            }
            Assert.False(usb.GetDecimals(Device.Dev51));
        }

        [Fact]
        public void ResetPultResetsTheConsole()
        {
            dev.Open().ResetPult(Pult1);
            Assert.Contains("PM_Pult#FFFF", dev.LastRequest);
        }

        [Fact]
        public void SetModeSetsTheDeviceMode()
        {
            CUSBPort usb = dev.Open();
            Assert.True(usb.SetMode(Device.Dev34, 1));
            Assert.Contains("SET_MODE=spectr_stop CRC=", dev.LastRequest);
            Assert.True(usb.SetMode(Device.Dev34, 0));
        }

        [Fact]
        public void CalibratePagerPutsTheDeviceInCalibration()
        {
            CUSBPort usb = dev.Open();
            int cps;
            long dose;
            uint battery;
            usb.CalibratePager(Device.DevAD57);
            try
            {
                Assert.Equal(255, usb.GetMesure(Device.DevAD57, out cps, out dose, out battery));
            }
            finally
            {
                usb.SetMode(Device.DevAD57, 0);
            }
        }

        [Fact]
        public void SetDevTimeThenGetDevTimeGivesTheTimeBack()
        {
            CUSBPort usb = dev.Open();
            DateTime set = new DateTime(2025, 6, 1, 12, 34, 0), got;
            Assert.True(usb.SetDevTime(Device.Dev34, set));
            Assert.True(usb.GetDevTime(Device.Dev34, out got));
            Assert.Equal(set, got);
        }

        [Fact]
        public void SetIntervalHistThenGetIntervalHist()
        {
            CUSBPort usb = dev.Open();
            uint interval;
            // 300 travels as the hex word 012C.
            Assert.True(usb.SetIntervalHist(Device.Dev34, 300));
            Assert.True(usb.GetIntervalHist(Device.Dev34, out interval));
            Assert.Equal(300u, interval);
        }

        [Fact]
        public void SetSigmaThenGetSigmaGivesTheWholeValue()
        {
            CUSBPort usb = dev.Open();
            double sigma;
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // A culture whose decimal separator is a comma: the value still goes out as 2.57.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                Assert.True(usb.SetSigma(Device.Dev51, 2.57f));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.True(usb.GetSigma(Device.Dev51, out sigma));
            Assert.Equal(2.57, sigma);
        }

        /// <summary>
        /// GetHistory fills a queue with the raw history bytes, and RestoreHistory decodes them
        /// into records; isRh is passed through unchanged.
        /// </summary>
        static List<HistoryElement> History(CUSBPort usb, string devNum, bool isRh)
        {
            Queue<byte> bytes = new Queue<byte>();
            Queue<HistoryElement> list = new Queue<HistoryElement>();
            Assert.True(usb.GetHistory(devNum, bytes));
            usb.RestoreHistory(bytes, list, isRh);
            return list.ToList();
        }

        static HistoryElement Record(string time, char tip, long g, long n)
        {
            return new HistoryElement { DataTime = DateTime.Parse(time), Tip = tip, ValueG = g, ValueN = n };
        }

        [Fact]
        public void GetHistoryThenRestoreHistoryGivesTheRecords()
        {
            CUSBPort usb = dev.Open();
            Assert.Equal(new[] { Record("2026-11-30T08:00", 'n', 12, 3), Record("2026-11-30T09:00", 'f', 20, 6) },
                History(usb, Device.Dev34, true));
            Assert.Equal(new[] { Record("2026-11-30T10:30", 'n', 25, 75), Record("2026-11-30T11:45", 'c', 150, 0) },
                History(usb, Device.Dev51, false));
        }

        [Fact]
        public void DeleteHistoryEmptiesTheHistory()
        {
            CUSBPort usb = dev.Open();
            Assert.True(usb.DeleteHistory(Device.DevAD57));
            Assert.Empty(History(usb, Device.DevAD57, true));
        }

        [Fact]
        public void GetDecimalsTellsTheUnits()
        {
            CUSBPort usb = dev.Open();
            Assert.True(usb.GetDecimals(Device.Dev34));
            Assert.False(usb.GetDecimals(Device.Dev51));
        }

        [Fact]
        public void GetMesureReadsTheCurrentState()
        {
            CUSBPort usb = dev.Open();
            int cps;
            long dose;
            uint battery;
            Assert.Equal(0, usb.GetMesure(Device.Dev34, out cps, out dose, out battery));
            // Boxed values compare equal only when their types match too, hence the L and u
            // suffixes for long and uint.
            Assert.Equal(new object[] { 12, 14L, 95u }, new object[] { cps, dose, battery });
            Assert.Equal(1, usb.GetMesure(Device.Dev51, out cps, out dose, out battery));
            Assert.Equal(new object[] { 7, 25L, 80u }, new object[] { cps, dose, battery });
            Assert.Equal(2, usb.GetMesure(Device.DevAD57, out cps, out dose, out battery));
        }

        [Fact]
        public void CloseClosesEveryPortTwice()
        {
            CUSBPort usb = dev.Open();
            var port = usb.GetSerialByPortName(dev.Ports[0]);
            // One port is opened so that Close has an open port to close; the second Close is
            // expected not to throw.
            port.Open();
            usb.Close();
            Assert.False(port.IsOpen);
            usb.Close();
        }
    }
}
