/*
 * Runs CLAllSerial's board-specific serial calls against ports 0 and 2. SetUp gives each test a
 * fresh instance and TearDown closes its port afterwards, even in the test whose init threw. The
 * write-then-read tests expect the sent text to come back on the same port. Calls that go through
 * the BF extensions only work on a port that belongs to a board: on port 2, PortIsBF is false and
 * BFSerialRead throws NotSupportedException.
 */
using System;
using NUnit.Framework;
using CLComm;

namespace CLComm
{
	/// <summary>
	/// Tests of the SelsaTro-only members: BFSerialInit and the BF extensions.
	/// </summary>
	[TestFixture]
	public class CLAllSerialBFTest
	{
		private CLAllSerial CL;

		[SetUp]
		protected void SetUp()
		{
			CL = new CLAllSerial();
		}

		[TearDown]
		protected void TearDown()
		{
			// Runs after every test, including BFSerialInitInvalidBoardTest where nothing opened,
			// so SerialClose has to tolerate an instance that never initialized.
			CL.SerialClose();
		}

		[Test]
		public void BFSerialInitTest()
		{
			CL.BFSerialInit(0);
			Assert.True(CL.PortIsBF);
			CL.SerialWrite("ABC123",1000);
			Assert.AreEqual("ABC123",CL.SerialRead(6,1000));
		}

		[Test]
		public void BFSerialInitInvalidBoardTest()
		{
			ApplicationException exc = Assert.Throws<ApplicationException>(() => CL.BFSerialInit(5));
			Assert.AreEqual("Unable to open the SelsaTro board at index 5.",exc.Message);
			// A failed BFSerialInit leaves the instance uninitialized, so no half-open state
			// remains.
			Assert.False(CL.Initialized);
		}

		[Test]
		public void SerialInitNonBFPortTest()
		{
			// port 2 belongs to no SelsaTro board
			CL.SerialInit(2);
			Assert.False(CL.PortIsBF);
			CL.SerialWrite("ABC123",1000);
			Assert.AreEqual("ABC123",CL.SerialRead(6,1000));
			Assert.Throws<NotSupportedException>(() => CL.BFSerialRead(6));
		}

		[Test]
		public void BFSerialSettingsTest()
		{
			CL.SerialInit(0);
			CL.BFSerialSettings(CLAllSerial.BaudRates.CL_BAUDRATE_19200,CLAllSerial.DataBits.DataBits_8,
				CLAllSerial.Parity.ParityNone,CLAllSerial.StopBits.StopBits_1);
			Assert.AreEqual(CLAllSerial.BaudRates.CL_BAUDRATE_19200,CL.BFGetBaudRate());

			// Pairs 1.5 stop bits with 8 data bits, which the settings check rejects because that
			// stop-bit count needs 5 data bits.
			ApplicationException exc = Assert.Throws<ApplicationException>(() => CL.BFSerialSettings(
				CLAllSerial.BaudRates.CL_BAUDRATE_9600,CLAllSerial.DataBits.DataBits_8,
				CLAllSerial.Parity.ParityNone,CLAllSerial.StopBits.StopBits_15));
			Assert.AreEqual("BFCL Error: To use 1.5 number of stop bits, 5 data bits must be used.",exc.Message);
		}

		[Test]
		public void BFSerialReadTest()
		{
			CL.SerialInit(0);
			CL.SerialWrite("ABC123",1000);
			// Six bytes are waiting: asking for 3 takes "ABC", then asking for 100 returns only
			// the three that remain instead of waiting for 100.
			Assert.AreEqual("ABC",CL.BFSerialRead(3));
			Assert.AreEqual("123",CL.BFSerialRead(100));
		}

		[Test]
		public void BFSerialCancelReadTest()
		{
			byte[] buffer = new byte[16];
			uint size = (uint)buffer.Length;

			CL.SerialInit(0);
			CL.SerialWrite("ABC",1000);
			// Cancelling before the read makes the read return the cancel warning, yet size still
			// reports the 3 bytes received and the buffer holds them.
			CL.BFSerialCancelRead();
			Assert.AreEqual(CLAllSerial.BFCLErrorCodes.BFCL_WARN_SIG_CANCEL,CL.BFSerialRead(buffer,ref size));
			Assert.AreEqual(3,size);
			Assert.AreEqual("ABC",System.Text.Encoding.ASCII.GetString(buffer,0,3));
		}

		[Test]
		public void BFGetBaudRateTest()
		{
			CL.SerialInit(0);
			CL.SetBaudRate(CLAllSerial.BaudRates.CL_BAUDRATE_57600);
			Assert.AreEqual(CLAllSerial.BaudRates.CL_BAUDRATE_57600,CL.BFGetBaudRate());
			// Sets the rate back to 9600 once the read-back check is done.
			CL.SetBaudRate(CLAllSerial.BaudRates.CL_BAUDRATE_9600);
		}

		[Test]
		public void BFSVersionTest()
		{
			// Preset to 99 so the asserts prove BFSVersion wrote both ref values.
			uint major = 99, minor = 99;
			CL.BFSVersion(ref major,ref minor);
			Assert.AreEqual(1,major);
			Assert.AreEqual(0,minor);
		}
	}
}
