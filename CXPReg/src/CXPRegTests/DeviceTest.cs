/*
 * Checks Device's open/close lifecycle and its register access on three board numbers: 0 opens as
 * a CoaXPress device, 1 is refused as not CoaXPress, and 7 is not found. A failed Open leaves
 * IsOpen false. TearDown closes every device, whether or not Open succeeded. Register reads return
 * what earlier writes stored, and addresses must be multiples of 4.
 */
using System;
using NUnit.Framework;
using CXPReg;

namespace CXPReg
{
	[TestFixture]
	public class DeviceTest
	{
		private Device device;

		[SetUp]
		protected void SetUp()
		{
			device = new Device();
		}

		[TearDown]
		protected void TearDown()
		{
			device.Close();
		}

		[Test]
		public void OpenCloseTest()
		{
			device.Open(0);
			Assert.True(device.IsBoardOpen());
			Assert.AreEqual(0,device.GetBoardNumber());
			device.Close();
			Assert.False(device.IsOpen);
			// After Close, the BoardNumber property throws InvalidOperationException, while
			// GetBoardNumber worked while the device was open.
			Assert.Throws<InvalidOperationException>(() => { uint number = device.BoardNumber; });
		}

		[Test]
		public void OpenNotCoaXPressTest()
		{
			ApplicationException exc = Assert.Throws<ApplicationException>(() => device.Open(1));
			Assert.AreEqual("The frame grabber at board number 1 is not a CoaXPress device.",exc.Message);
			Assert.False(device.IsOpen);
		}

		[Test]
		public void OpenMissingBoardTest()
		{
			ApplicationException exc = Assert.Throws<ApplicationException>(() => device.Open(7));
			Assert.AreEqual("The board was not found in the system.",exc.Message);
			Assert.False(device.IsOpen);
		}

		[Test]
		public void SecondOpenTest()
		{
			device.Open(0);
			// A second Open on an open device throws, and the first open stays in effect.
			Assert.Throws<InvalidOperationException>(() => device.Open(0));
			Assert.True(device.IsOpen);
		}

		[Test]
		public void WriteReadRegisterTest()
		{
			device.Open(0);
			device.CXPWriteReg(0x4000,0xCAFE);
			device.CXPWriteReg(0x4004,0xBEEF);
			Assert.AreEqual(0xCAFE,device.CXPReadReg(0x4000));
			Assert.AreEqual(0xBEEF,device.CXPReadReg(0x4004));
		}

		[Test]
		public void MisalignedAddressTest()
		{
			device.Open(0);
			// 0x4002 leaves remainder 2 when divided by 4 and 0x4001 leaves 1, so both the read
			// and the write are refused.
			ApplicationException exc = Assert.Throws<ApplicationException>(() => device.CXPReadReg(0x4002));
			Assert.AreEqual("The CXP register address is not aligned on 4 bytes.",exc.Message);
			exc = Assert.Throws<ApplicationException>(() => device.CXPWriteReg(0x4001,1));
			Assert.AreEqual("The CXP register address is not aligned on 4 bytes.",exc.Message);
		}
	}
}
