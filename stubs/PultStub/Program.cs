// Stand-in for the consoles ("PM_Pult#NNNN") and the radiation monitors they reach by radio: a
// device, replaced here so that the USBPort library runs unchanged. Each console of the data file
// gets a pseudo-terminal, registered in Mono's registry as the USB to UART bridge driver registers
// its ports on Windows. It answers the library's text commands from the file's values and prints
// each request and its reply. Run: mono PultStub.exe pults.txt (Enter or Ctrl+C stops it).
// The process that opens the ports needs LD_PRELOAD=ptymodem.so (see ptymodem.c).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PultStub
{
    class Monitor
    {
        public string Number, Unit, Alarm, Mode = "search_gn";
        public double Dose, Sigma;
        public int Ratio, Battery, HistTime, NextBlock;
        public long ClockShift;   // ticks from the machine's clock to the monitor's
        public List<byte> History = new List<byte>();
    }

    class Pult
    {
        public string Name, Path;
        public int Master, Slave;   // the slave stays open: a master whose slave is closed reads EIO
        public bool RequestOn = true;
        public List<Monitor> Monitors = new List<Monitor>();
        public Dictionary<string, string> Settings = new Dictionary<string, string>();
    }

    static class Program
    {
        const string SerialComm = @"HARDWARE\DEVICEMAP\SERIALCOMM";
        const string Service = @"SYSTEM\CurrentControlSet\Services\Silabser";
        const long Epoch = 125596224000000000L;   // file time of minute 0 of a monitor's clock
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly List<Pult> pults = new List<Pult>();

        [DllImport("libc", SetLastError = true)]
        static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
        [DllImport("libc")]
        static extern IntPtr ttyname(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern long read(int fd, byte[] buf, ulong count);
        [DllImport("libc", SetLastError = true)]
        static extern long write(int fd, byte[] buf, ulong count);

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono PultStub.exe <consoles file>");
                return 2;
            }
            Load(args[0]);
            foreach (Pult p in pults)
            {
                if (openpty(out p.Master, out p.Slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                    throw new IOException("openpty failed, errno " + Marshal.GetLastWin32Error());
                p.Path = Marshal.PtrToStringAnsi(ttyname(p.Slave));
                Pult pult = p;
                new Thread(() => Serve(pult)) { IsBackground = true }.Start();
            }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(SerialComm))
                for (int i = 0; i < pults.Count; i++)
                    k.SetValue(@"\Device\Silabser" + i, pults[i].Path);
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Service))
                k.SetValue("DisplayName", "USB to UART Bridge (stand-in)");
            Console.CancelKeyPress += (s, e) => Unregister();
            foreach (Pult p in pults)
                Console.WriteLine("PM_Pult#{0} on {1}", p.Name, p.Path);
            Console.WriteLine("Stand-in ready, Enter stops it.");
            Console.ReadLine();
            Unregister();
            return 0;
        }

        static void Unregister()
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(SerialComm))
                for (int i = 0; i < pults.Count; i++)
                    k.DeleteValue(@"\Device\Silabser" + i, false);
            Registry.LocalMachine.DeleteSubKey(Service, false);
        }

        // Lines: "pult <4 hex digits>", then its monitors "monitor <device number> <uR/h|uSv/h>
        // <dose rate> <count-rate ratio> <battery %> <none|G|N> <noise factor> <history interval>",
        // each followed by its records "record <yyyy-MM-ddTHH:mm> <type letter> <G> <N>".
        static void Load(string file)
        {
            foreach (string raw in File.ReadAllLines(file))
            {
                string[] t = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0 || t[0].StartsWith("#"))
                    continue;
                if (t[0] == "pult")
                    pults.Add(new Pult { Name = t[1] });
                else if (t[0] == "monitor")
                    pults[pults.Count - 1].Monitors.Add(new Monitor
                    {
                        Number = t[1], Unit = t[2], Dose = double.Parse(t[3], Inv), Ratio = int.Parse(t[4]),
                        Battery = int.Parse(t[5]), Alarm = t[6], Sigma = double.Parse(t[7], Inv), HistTime = int.Parse(t[8])
                    });
                else if (t[0] == "record")
                {
                    List<Monitor> ms = pults[pults.Count - 1].Monitors;
                    List<byte> h = ms[ms.Count - 1].History;
                    long minutes = Minutes(DateTime.ParseExact(t[1], "yyyy-MM-ddTHH:mm", Inv));
                    h.Add((byte)minutes); h.Add((byte)(minutes >> 8)); h.Add((byte)(minutes >> 16));
                    h.Add((byte)t[2][0]);
                    h.AddRange(Pack(double.Parse(t[3], Inv)));
                    h.AddRange(Pack(double.Parse(t[4], Inv)));
                }
                else
                    throw new FormatException("unknown line: " + raw);
            }
        }

        static long Minutes(DateTime t)
        {
            return (t.ToFileTime() - Epoch) / 600000000L;
        }

        // A history value in two bytes: the sign bit and the top 7 bits of the mantissa, then the
        // exponent (128 for x1, 128+k for x2^k), so that value = (1 + m/128) x 2^(e-128).
        static byte[] Pack(double v)
        {
            if (v == 0)
                return new byte[2];
            int sign = v < 0 ? 128 : 0, e = 0;
            v = Math.Abs(v);
            while (v >= 2) { v /= 2; e++; }
            while (v < 1) { v *= 2; e--; }
            return new[] { (byte)(sign | (int)((v - 1) * 128)), (byte)(128 + e) };
        }

        static string Crc(string s)
        {
            int crc = 0xFFFF;
            foreach (char c in s)
            {
                crc ^= c;
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
            }
            return (~crc & 0xFFFF).ToString("X4");
        }

        static void Serve(Pult p)
        {
            byte[] buf = new byte[1024];
            StringBuilder line = new StringBuilder();
            for (;;)
            {
                long n = read(p.Master, buf, (ulong)buf.Length);
                if (n <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    if (buf[i] != '\n')
                    {
                        line.Append((char)buf[i]);
                        continue;
                    }
                    string request = line.ToString().TrimEnd('\r'), reply;
                    line.Length = 0;
                    lock (pults)
                    {
                        try
                        {
                            reply = Answer(p, request);
                        }
                        catch (Exception)
                        {
                            reply = Sign("PM_Pult#" + p.Name + " COMMAND_ERROR ");
                        }
                        Console.WriteLine("{0} < {1}", p.Path, request);
                        Console.WriteLine("{0} > {1}", p.Path, reply == null ? "(no answer)" : reply.TrimEnd());
                    }
                    if (reply != null)
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(reply);
                        write(p.Master, bytes, (ulong)bytes.Length);
                    }
                }
            }
        }

        // Ends a reply body, which ends in a space, with "CRC=" and its CRC.
        static string Sign(string body)
        {
            body += "CRC=";
            return body + Crc(body) + "\r\n";
        }

        // Requests are "<address> $<NNNN> <command> CRC=<XXXX>"; null means no answer.
        static string Answer(Pult p, string request)
        {
            int at = request.LastIndexOf("CRC=");
            string[] t = request.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (at < 0 || t.Length < 3 || request.Substring(at + 4) != Crc(request.Substring(0, at + 4)))
                return Sign("PM_Pult#" + p.Name + " CRC_ERROR ");
            string addr = t[0], head = t[0] + " " + t[1] + " ";
            string cmd = request.Substring(0, at).Substring(head.Length).Trim(), lc = cmd.ToLower();
            if (addr.Equals("PM_Pult#FFFF", StringComparison.OrdinalIgnoreCase)
                || addr.Equals("PM_Pult#" + p.Name, StringComparison.OrdinalIgnoreCase))
            {
                string ack = ConsoleCommand(p, cmd, lc);
                return Sign("PM_Pult#" + p.Name + " " + t[1] + " " + ack + " ");
            }
            Monitor m = p.Monitors.Find(x => x.Number.Equals(addr, StringComparison.OrdinalIgnoreCase));
            if (m == null || !p.RequestOn)
                return null;
            if (lc == "read_history")
                return Sign(head + "MODE=READ_HISTORY " + HistoryBlock(m) + " .: ");
            return Sign(head + "MODE=" + MonitorCommand(m, cmd, lc) + " ");
        }

        static string ConsoleCommand(Pult p, string cmd, string lc)
        {
            string value = cmd.Substring(cmd.IndexOf('=') + 1);
            if (lc == "get_pult_name")
                return "PULT_Name=" + p.Name;
            if (lc.StartsWith("set_pult_name="))
                return "PULT_Name=" + (p.Name = value);
            if (lc == "pult_request_on" || lc == "pult_request_off")
            {
                p.RequestOn = lc.EndsWith("on");
                return cmd.ToUpper();
            }
            if (lc == "reset")
            {
                p.RequestOn = true;
                p.Settings.Clear();
                return "SET_MODE=RESET";
            }
            if (lc.StartsWith("set_pult_int="))
                return "PULT_INT=" + (p.Settings["int"] = value);
            if (lc == "set_ req_on" || lc == "set_ req_off")
                return p.Settings["req"] = cmd.ToUpper();
            if (lc.StartsWith("set_output_"))
                return "Alarm_Out_" + lc[11] + "_OK " + (p.Settings["output_" + lc[11]] = cmd.Substring(13));
            if (lc.StartsWith("set_name "))
                return "Pult_Table_name_OK " + (p.Settings["names"] = cmd.Substring(9));
            return "COMMAND_ERROR";
        }

        static string MonitorCommand(Monitor m, string cmd, string lc)
        {
            string value = cmd.Substring(cmd.IndexOf('=') + 1);
            if (lc == "get_sigma_g")
                return "GET_SIGMA_G Nsig=" + m.Sigma.ToString("0.00", Inv);
            if (lc.StartsWith("put_sigma_g nsig="))
                return "PUT_SIGMA_G Nsig=" + (m.Sigma = double.Parse(value, Inv)).ToString("0.00", Inv);
            if (lc.StartsWith("set_mode="))
                return (m.Mode = value.ToLower()).ToUpper();
            if (lc == "calibr")
                return (m.Mode = lc).ToUpper();
            if (lc.StartsWith("set_enter_time time="))
            {
                m.ClockShift = Epoch + long.Parse(value, NumberStyles.AllowHexSpecifier) * 600000000L - DateTime.Now.ToFileTime();
                return "SET_ENTER_TIME";
            }
            if (lc == "read_enter_time")
                return "READ_ENTER_TIME Time=" + Minutes(DateTime.Now.AddTicks(m.ClockShift)).ToString("X6");
            if (lc.StartsWith("set_hist_time_f time=") || lc.StartsWith("set_hist_time time="))
            {
                m.HistTime = int.Parse(value, NumberStyles.AllowHexSpecifier);
                return cmd.Substring(0, cmd.IndexOf(' ')).ToUpper();
            }
            if (lc == "read_hist_time")
                return "READ_HIST_TIME Time=" + m.HistTime.ToString("X4");
            if (lc == "delete_history")
            {
                m.History.Clear();
                m.NextBlock = 0;
                return "DELETE_HISTORY_OK";
            }
            if (lc != "info")
                return "COMMAND_ERROR";
            if (m.Mode == "calibr")
                return "CALIBR N=" + m.Ratio.ToString("X4");
            string alarm = m.Alarm == "G" ? " ALARM_G" : m.Alarm == "N" ? " ALARM_N" : "";
            return string.Format(Inv, "INFO{0} BDG={1} CPS~{2:D2} DER={3}{4}~{5:D2}%", alarm,
                m.Number.Substring(m.Number.Length - 4), m.Ratio, m.Dose, m.Unit, m.Battery);
        }

        // The history as 16-bit hex words, low byte first, each after " .", seven to a block so
        // that no record word stands where GetHistory looks for the end (every eighth word). The
        // end is a block of eight zero words; the next read starts again at block 0.
        static string HistoryBlock(Monitor m)
        {
            int block = m.NextBlock, first = block * 7;
            StringBuilder sb = new StringBuilder("BLK=" + block.ToString("X4"));
            if (first * 2 >= m.History.Count)
            {
                m.NextBlock = 0;
                for (int i = 0; i < 8; i++)
                    sb.Append(" .0000");
                return sb.ToString();
            }
            m.NextBlock++;
            for (int w = first; w < first + 7 && w * 2 < m.History.Count; w++)
                sb.Append(" .").Append((m.History[w * 2] | m.History[w * 2 + 1] << 8).ToString("X4"));
            return sb.ToString();
        }
    }
}
