using System;
using CLComm;

namespace Example
{
    // A few lines for each library, run against the SDK stand-in in stubs/.
    public static class Program
    {
        public static void Main()
        {
            SerialPort();
        }

        private static void SerialPort()
        {
            Console.WriteLine("CLAllSerial: " + CLAllSerial.GetNumPorts() + " ports");
            for (uint i = 0; i < CLAllSerial.GetNumPorts(); i++)
            {
                string manufacturer = "", portID = "";
                uint version = 0;
                CLAllSerial.GetPortInfo(i, ref manufacturer, ref portID, ref version);
                Console.WriteLine("  " + portID + ", " + manufacturer + ", version " + version);
            }

            CLAllSerial serial = new CLAllSerial();
            serial.SerialInit(0);
            string line = "Hello from port 0";
            serial.SerialWrite(line, 1000);
            Console.WriteLine("  read back from port 0: " + serial.SerialRead((uint)line.Length, 1000));
            serial.SerialClose();
        }
    }
}
