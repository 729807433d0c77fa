// The library's example: lists the detected ports, opens the consoles on them, and prints for each
// device number given the console that reaches it, its units, clock and current reading.
using System;
using USBPort;

namespace Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (PortDetect.GetAllPorts() == null)
            {
                Console.WriteLine("No serial ports are registered.");
                return;
            }
            foreach (string port in PortDetect.GetAllPorts())
                Console.WriteLine("Port {0}: {1}", port, PortDetect.GetDescript(port));
            CUSBPort usb = CUSBPort.GetInstance("", 19200);
            Console.WriteLine("Consoles: " + string.Join(", ", usb.GetPults()));
            foreach (string dev in args)
            {
                if (!usb.FindDevice(dev))
                {
                    Console.WriteLine("{0}: no console reaches it", dev);
                    continue;
                }
                DateTime clock;
                int cps;
                long dose;
                uint battery;
                string units = usb.GetDecimals(dev) ? "uR/h" : "uSv/h x100";
                usb.GetDevTime(dev, out clock);
                int status = usb.GetMesure(dev, out cps, out dose, out battery);
                Console.WriteLine("{0} via {1}: clock {2:yyyy-MM-dd HH:mm}, dose {3} {4}, count ratio {5}, battery {6}%, status {7}",
                    dev, usb.GetPultByDev(dev), clock, dose, units, cps, battery, status);
            }
            usb.Close();
        }
    }
}
