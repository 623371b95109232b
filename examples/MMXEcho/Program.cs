using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using FENNEDOR;
using TelsaLio.container.MMX;

namespace MMXEcho
{
    /// <summary>
    /// Lists the MMX devices, opens the one named (or the first), sends the text as one message and
    /// prints the progress and the message that comes back. Usage: MMXEcho text [device]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: MMXEcho text [device name or path]");
                return 2;
            }
            string[] devices = MMXBLEService.GetDeviceList();
            Console.WriteLine("MMX devices: " + string.Join(", ", devices));
            string id = args.Length > 1 ? args[1] : devices.FirstOrDefault();
            if (id == null)
            {
                Console.WriteLine("No MMX device found.");
                return 1;
            }

            var service = new MMXBLEService();
            var device = new MMXDevice(service);
            var replies = new BlockingCollection<byte[]>();
            device.OnMessage += (sender, message) => replies.Add(message);
            device.open(id);
            if (!service.isConneted())
            {
                Console.WriteLine("Could not open " + id + ".");
                return 1;
            }
            Console.WriteLine("Opened " + id + ".");
            try
            {
                device.send(new MMXMessage(Encoding.UTF8.GetBytes(args[0])), progress => Console.WriteLine("Progress: " + progress));
                if (!replies.TryTake(out var reply, TimeSpan.FromSeconds(10)))
                {
                    Console.WriteLine("No message came back.");
                    return 1;
                }
                Console.WriteLine("Received: " + Encoding.UTF8.GetString(reply));
                return 0;
            }
            finally
            {
                device.close();
                Console.WriteLine("Closed.");
            }
        }
    }
}
