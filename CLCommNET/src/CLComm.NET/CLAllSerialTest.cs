/*
 * Unit tests for a serial-port wrapper, covering opening by index, error messages, string and
 * byte-array writes and reads, byte counts, flushing, port enumeration and baud-rate selection.
 * SetUp gives every test a fresh CLAllSerial, and TearDown closes it afterwards. Most tests call
 * SerialInit on portNumber before any read, write or baud call. Tests that skip SerialInit expect
 * the "uninitialized" message instead. The write-then-read tests assert that written bytes show up
 * in GetNumBytesAvail and come back from SerialRead, so they rely on the opened port returning its
 * own output.
 */
using System;
using NUnit.Framework;
using CLComm;

namespace CLComm
{
	[TestFixture]
	public class CLAllSerialTest
	{
		/// <summary>
		/// Replaced before each test by SetUp, so no state carries over between tests through this
		/// field.
		/// </summary>
		private CLAllSerial CL;

		// Use this to change the port number used for testing
		private uint portNumber = 0 ;

		/// <summary>
		/// The Test SetUp function.  This function creates a new CLAllSerial object
		/// for each test to use.
		/// </summary>
		[SetUp]
		protected void SetUp()
		{
			CL = new CLAllSerial();
		}

		/// <summary>
		/// The Test teardown function.  This function closes the serial port
		/// to make sure that no errors are thrown if we try and re-open the same
		/// port for the next test.
		/// </summary>
		[TearDown]
		protected void TearDown()
		{
			// Runs after every test, including those that never called SerialInit.
			CL.SerialClose();
		}

		[Test]
		public void InvalidInitIndexTest()
		{
			// Index 100 is used as an index the wrapper rejects; the test requires an
			// ApplicationException specifically.
			Assert.Throws<ApplicationException>(() => CL.SerialInit(100));
		}

		[Test]
		public void VerityExeptionMessageTest()
		{
			try
			{
				CL.SerialInit(100);
			}
			catch (Exception exc)
			{
				Assert.AreEqual("Not a valid index.",exc.Message);
			}
		}


		[Test]
		public void PortInUseTest()
		{
			// The first object keeps the port open, so the second object's SerialInit on the same
			// index reaches the in-use case.
			CL.SerialInit(portNumber);
			try
			{
				new CLAllSerial().SerialInit(portNumber);
			}
			catch (Exception exc)
			{
				Assert.AreEqual("Port is valid but cannot be opened because it is in use.",exc.Message);
			}
		}

		[Test]
		public void WriteReadString()
		{
			string writeString = "This is a test 123ABC";
			
			string readString = "";
			// Cast to uint because the string SerialRead takes a uint count; here that is 21
			// characters.
			uint numOfCharacters = (uint)writeString.Length;

			CL.SerialInit(portNumber);
			CL.SerialWrite(writeString,1000);
			readString = CL.SerialRead(numOfCharacters,1000);

			Assert.AreEqual(writeString,readString);
		}

		[Test]
		public void WriteWriteReadStringTest()
		{
			string writeString = "This is a test 123ABC";
			
			string readString = "";
			uint numOfCharacters = (uint)writeString.Length;

			CL.SerialInit(portNumber);

			CL.FlushPort();//Make Sure Buffers are empty
			// Flushing first makes the counts below reflect only this test's writes.
			Assert.AreEqual(0,CL.GetNumBytesAvail());

			CL.SerialWrite(writeString,1000);
			Assert.AreEqual(writeString.Length,CL.GetNumBytesAvail());
			
			CL.SerialWrite(writeString,1000);
			// Counts accumulate across writes: 21 after the first write, 42 after the second.
			Assert.AreEqual(writeString.Length * 2,CL.GetNumBytesAvail()); //*2 since we have written twice
			readString = CL.SerialRead(numOfCharacters * 2,1000); //*2 since we have written twice
			Assert.AreEqual(writeString+writeString,readString);
		}

		[Test]
		public void ReadStringTimeoutTest()
		{
			string writeString = "This is a test 123ABC";
			string readString = "";
			uint numOfCharacters = (uint)writeString.Length;

			CL.SerialInit(portNumber);
			CL.SerialWrite(writeString,100);
			try
			{
				// Requests 22 bytes when only 21 were written, so the read cannot be satisfied;
				// readString keeps "" because a throwing call never assigns it.
				readString = CL.SerialRead(numOfCharacters+1,1000); //Read more bytes than in the buffer
			}
			catch(Exception exc)
			{
				Assert.AreEqual("Operation not completed within specified timeout period.",exc.Message);
				Assert.AreEqual("",readString);
			}
		}


		[Test]
		public void WriteReadByteArray()
		{
			const int MAX_NUM = 256;
			byte[] writeByteArray = new byte[MAX_NUM];
			// Twice the write size so one read can hold both writes; the loop zeroes only the
			// first half, and new already zero-fills the array.
			byte[] readByteArray = new byte[MAX_NUM*2];
			uint numOfBytes = MAX_NUM;

			// Fill the write array
			for (int i = 0; i < MAX_NUM; i++)
			{
				writeByteArray[i] = (byte)i;
				readByteArray[i] = (byte)0; // fill with zeros
			}
			
			CL.SerialInit(portNumber);

			CL.FlushPort(); //Make Sure Buffers empty
			Assert.AreEqual(0,CL.GetNumBytesAvail()); 

			// The count is passed by ref, which is why it is reset to MAX_NUM*2 before the read
			// below.
			CL.SerialWrite(writeByteArray,ref numOfBytes,1000);
			Assert.AreEqual(MAX_NUM,CL.GetNumBytesAvail()); 

			CL.SerialWrite(writeByteArray,ref numOfBytes,1000);
			Assert.AreEqual(MAX_NUM*2,CL.GetNumBytesAvail()); 


			numOfBytes = MAX_NUM*2;
			// The byte-array overload reports its outcome through an ErrorCodes value instead of
			// returning data.
			Assert.True(CL.SerialRead(readByteArray,ref numOfBytes,1000) == CLAllSerial.ErrorCodes.CL_ERR_NO_ERR);
			for (int i = 0; i < MAX_NUM; i++)
			{
				Assert.AreEqual((int)writeByteArray[i],(int)readByteArray[i]);
				// The second write's copy starts at offset MAX_NUM, e.g. readByteArray[256] must
				// equal writeByteArray[0].
				Assert.AreEqual((int)writeByteArray[i],(int)readByteArray[MAX_NUM+i]);	
			}
		}
		
		[Test]
		public void WriteByteStringReadTest()
		{
			const int MAX_NUM = 256;
			byte[] writeByteArray = new byte[MAX_NUM];
			byte[] readByteArray = new byte[MAX_NUM*2];
			uint numOfBytes = MAX_NUM;

			// Fill the write array
			for (int i = 0; i < MAX_NUM; i++)
			{
				writeByteArray[i] = (byte)i;
				readByteArray[i] = (byte)0; // fill with zeros
			}

			string testString = "ABC";
			
			CL.SerialInit(portNumber);

			CL.FlushPort(); //Make Sure Buffers empty
			Assert.AreEqual(0,CL.GetNumBytesAvail()); 

			CL.SerialWrite(writeByteArray,ref numOfBytes,1000);
			Assert.AreEqual(MAX_NUM,CL.GetNumBytesAvail()); 

			CL.SerialWrite(testString,1000);
			// String and byte writes share one count: 256 + 3 = 259.
			Assert.AreEqual(MAX_NUM+testString.Length,CL.GetNumBytesAvail());

			// Reads only the 256 array bytes, leaving "ABC" queued for the string read at the end,
			// which checks that both forms read the same stream in order.
			numOfBytes = MAX_NUM;
			Assert.True(CL.SerialRead(readByteArray,ref numOfBytes,1000) == CLAllSerial.ErrorCodes.CL_ERR_NO_ERR);
			for (int i = 0; i < MAX_NUM; i++)
			{
				Assert.AreEqual((int)writeByteArray[i],(int)readByteArray[i]);
			}
			Assert.AreEqual(testString,CL.SerialRead((uint)testString.Length,1000));	
		}

		
		[Test]
		public void FlushPortGetNumBytesAvail()
		{
			CL.SerialInit(portNumber);

			CL.FlushPort();
			Assert.True(CL.GetNumBytesAvail() == 0);
			CL.SerialWrite("ABC123",1000);
			// "ABC123" is six characters, so six bytes are expected.
			Assert.True(CL.GetNumBytesAvail() == 6);
			CL.FlushPort();
			Assert.True(CL.GetNumBytesAvail() == 0);
		}

		[Test]
		public void GetErrorTextTest()
		{
			string myString = "";
			myString = CLAllSerial.GetErrorText(CLAllSerial.ErrorCodes.CL_ERR_NO_ERR);
			Assert.AreEqual("Function returned successfully.",myString);	
		}

		[Test]
		public void GetNumPortsTest()
		{
			// Only prints the count; nothing is asserted.
			Console.WriteLine("The number of ports in the system is {0}",CLAllSerial.GetNumPorts());
		}

		[Test]
		public void GetPortInfoTest()
		{
			string myManufacturerName = "";
			string myPortID = "";
			string testPortID="";

			uint myVersion = 0;
			uint numPorts = CLAllSerial.GetNumPorts();
			for (uint i = 0; i < numPorts; i++)
			{
				// The ref arguments are overwritten on each pass; for i = 0 the expected id is
				// "Port #0", and the version must be 3 for every port.
				CLAllSerial.GetPortInfo(i, ref myManufacturerName, ref myPortID,ref myVersion);
				Assert.AreEqual("SelsaTro, Inc.",myManufacturerName);
				testPortID ="";
				testPortID="Port #"+i;
				Assert.AreEqual(testPortID,myPortID);
				Assert.AreEqual(3,myVersion);		
			}
		}

		[Test]
		public void GetPortInfoInvalidIndexTest()
		{
			string myManufacturerName = "";
			string myPortID = "";

			uint myVersion = 0;

			try
			{
				CLAllSerial.GetPortInfo(100, ref myManufacturerName, ref myPortID,ref myVersion);
			}
			catch (Exception exc)
			{
				Assert.AreEqual("Not a valid index.",exc.Message);
			}
		}

		[Test]
		public void GetSupportedBaudRatesTest()
		{
			CL.SerialInit(portNumber);
			// Cast to int so it compares against a plain integer.
			int returnVal = (int)CL.GetSupportedBaudRates();
			Assert.AreEqual(63,returnVal); //63 all baud rates by default
		}

		[Test]
		public void GetBaudRatesInvalidSerialPointer()
		{
			try
			{
				// No SerialInit here, so the call runs on an unopened object.
				CL.GetSupportedBaudRates();
			}
			catch (Exception exc)
			{
				Assert.AreEqual("The CLAllSerial interface is uninitialized.",exc.Message);
			}
		}


		[Test]
		public void SetBaudRate()
		{
			string writeString = "This is a test 123ABC";
			
			string readString = "";
			uint numOfCharacters = (uint)writeString.Length;

			CLAllSerial.BaudRates[] BaudRates = {CLAllSerial.BaudRates.CL_BAUDRATE_9600,
											  CLAllSerial.BaudRates.CL_BAUDRATE_19200, 
											  CLAllSerial.BaudRates.CL_BAUDRATE_38400,
											  CLAllSerial.BaudRates.CL_BAUDRATE_57600,		
											  CLAllSerial.BaudRates.CL_BAUDRATE_115200,
											  CLAllSerial.BaudRates.CL_BAUDRATE_230400,
											  CLAllSerial.BaudRates.CL_BAUDRATE_460800,
											  CLAllSerial.BaudRates.CL_BAUDRATE_921600};


			CL.SerialInit(portNumber);

			CLAllSerial.BaudRates mySupportedRates = CL.GetSupportedBaudRates();

			for (int i = 0; i < BaudRates.Length; i++)
			{
				// A bitwise AND with the supported mask picks out the rates whose flag is set;
				// rates whose flag is clear are skipped without a round trip.
				if(((int)mySupportedRates & (int)BaudRates[i])!=0)
				{
					CL.SetBaudRate(BaudRates[i]);
					CL.SerialWrite(writeString,1000);
					readString = CL.SerialRead(numOfCharacters,1000);
					Assert.AreEqual(writeString,readString);
				}
			}
			// Make sure we return to baud rate 9600 for the next test.
			CL.SetBaudRate(CLAllSerial.BaudRates.CL_BAUDRATE_9600);
		}

		[Test]
		public void SetBaudInvalidSeralRef()
		{
			try
			{
				CL.SetBaudRate(CLAllSerial.BaudRates.CL_BAUDRATE_9600);
			}
			catch (Exception exc)
			{
				Assert.AreEqual("The CLAllSerial interface is uninitialized.",exc.Message);
			}
		}

		[Test]
		public void SetUnsupportedBaudRate()
		{
			// If the computer does not support 921600 it will generate an exception
			CL.SerialInit(portNumber);
			
			try
			{
			    // Whether this succeeds depends on the mask the port reports; the catch compares
			    // only the message text.
			    CL.SetBaudRate(CLAllSerial.BaudRates.CL_BAUDRATE_921600);
			}
			catch (Exception exc)
			{
				Assert.AreEqual("Requested baud rate not supported by this interface.",exc.Message);
			}
		}

		[Test]
		public void SetNoneExistingBaudRate()
		{
			// 512 is not a defined baud rate value
			CL.SerialInit(portNumber);
			
			try
			{
				// A C# enum cast accepts any integer, so this passes a value that matches none of
				// the named rates; it expects the same message as an unsupported rate.
				CL.SetBaudRate((CLAllSerial.BaudRates)512);
			}
			catch (Exception exc)
			{
				Assert.AreEqual("Requested baud rate not supported by this interface.",exc.Message);
			}
		}
	}

}
