/*
 * Runs three demos in turn against board or port 0: list the serial ports and echo a line through
 * port 0, write and read back a CoaXPress register, then run a short acquisition sequence and
 * print each buffer's details. Each demo opens its device, uses it and closes it before the next
 * one starts.
 */
using System;
using CLComm;
using CXPReg;

namespace Example
{
    // A few lines for each library, run against the SDK stand-in in stubs/.
    public static class Program
    {
        public static void Main()
        {
            SerialPort();
            CoaXPressRegisters();
            SequenceAcquisition();
        }

        private static void SequenceAcquisition()
        {
            using (ManagedSequence sequence = new ManagedSequence())
            {
                sequence.Open(0);
                sequence.SetAcqFrameSize(320, 240);
                // The buffer loop below reads indices 0 to 3, matching the 4 passed here, so
                // change both together.
                sequence.Setup(4, 0);
                sequence.AcqCommand(1); // start
                sequence.WaitForSequenceDone(1000);
                Console.WriteLine("ManagedBid: board 0, " + sequence.GetBoardInfo(1) + " x " + sequence.GetBoardInfo(2)
                    + ", " + sequence.GetNumberOfFramesAcquired() + " frames acquired");
                // One info object is reused: each GetBufferInfo call refills it, and it is printed
                // before the next call.
                ManBufferInfo info = new ManBufferInfo();
                for (uint n = 0; n < 4; n++)
                {
                    sequence.GetBufferInfo(n, info);
                    Console.WriteLine("  buffer " + info.m_BufferNumber + ": frame " + info.m_FrameCount
                        + " at " + info.m_TimeStamp.m_TotalSec.ToString("0.000") + " s");
                }
                sequence.Close();
            }
        }

        private static void CoaXPressRegisters()
        {
            Device device = new Device();
            device.Open(0);
            // The read below uses the same address, and X8 prints the value as eight hex digits.
            device.CXPWriteReg(0x4000, 0x12345678);
            Console.WriteLine("CXPReg: board " + device.BoardNumber + ", register 0x4000 reads 0x"
                + device.CXPReadReg(0x4000).ToString("X8"));
            device.Close();
        }

        private static void SerialPort()
        {
            Console.WriteLine("CLAllSerial: " + CLAllSerial.GetNumPorts() + " ports");
            for (uint i = 0; i < CLAllSerial.GetNumPorts(); i++)
            {
                // These ref arguments must be assigned before the call, and GetPortInfo fills them
                // in.
                string manufacturer = "", portID = "";
                uint version = 0;
                CLAllSerial.GetPortInfo(i, ref manufacturer, ref portID, ref version);
                Console.WriteLine("  " + portID + ", " + manufacturer + ", version " + version);
            }

            CLAllSerial serial = new CLAllSerial();
            serial.SerialInit(0);
            string line = "Hello from port 0";
            serial.SerialWrite(line, 1000);
            // Asks for as many characters as were written: "Hello from port 0" has 17. The cast is
            // needed because Length is an int.
            Console.WriteLine("  read back from port 0: " + serial.SerialRead((uint)line.Length, 1000));
            serial.SerialClose();
        }
    }
}
