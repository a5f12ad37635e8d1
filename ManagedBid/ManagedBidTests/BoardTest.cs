/*
 * Checks the board-level members shared by the sequence and circular wrappers: open and close,
 * board queries, register peek and poke, general-purpose I/O, CoaXPress register writes and
 * exposure control. Board 0 is a CoaXPress board with an NTG. Board 1 has neither, so the
 * capability refusals are tested there. Native error numbers come out as ManagedBFException, while
 * argument and capability checks come out as ApplicationException with fixed messages.
 */
using System;
using NUnit.Framework;

namespace ManagedBidTests
{
	[TestFixture]
	public class BoardTest
	{
		[Test]
		public void NativeErrorBecomesExceptionTest()
		{
			using (ManagedSequence seq = new ManagedSequence())
			{
				ManagedBFException exc = Assert.Throws<ManagedBFException>(() => seq.Open(9));
				Assert.AreEqual(65537,exc.GetErrorNumber()); // board not found
				// The exception is disposable and is disposed once checked.
				Assert.AreEqual(0,exc.ShowErrorMsg());
				exc.Dispose();
			}
		}

		[Test]
		public void OpenCloseTest()
		{
			// Both concrete wrappers derive from ManagedBufferInterface, so one loop covers the
			// open/close rules for each.
			ManagedBufferInterface[] objects = { new ManagedSequence(), new ManagedCircular() };
			foreach (ManagedBufferInterface buffers in objects)
			{
				// The board handle is only available between Open and Close; either side of that
				// it throws.
				Assert.Throws<ApplicationException>(() => buffers.GetBoardHandle());
				buffers.Open(0);
				Assert.AreNotEqual(IntPtr.Zero,buffers.GetBoardHandle());
				buffers.Close();
				Assert.Throws<ApplicationException>(() => buffers.GetBoardHandle());
				buffers.Dispose();
			}
		}

		[Test]
		public void BoardInfoTest()
		{
			using (ManagedSequence seq = new ManagedSequence())
			{
				seq.Open(0);
				seq.SetAcqFrameSize(64,32);
				Assert.AreEqual(64,seq.GetBoardInfo(1)); // width, height and bit depth (stubs/selsatro.h)
				Assert.AreEqual(32,seq.GetBoardInfo(2));
				Assert.AreEqual(8,seq.GetBoardInfo(3));
				// A zero width is refused, and the earlier 64 x 32 size stays in force.
				ApplicationException exc = Assert.Throws<ApplicationException>(() => seq.SetAcqFrameSize(0,32));
				Assert.AreEqual("Frame size can not be changed",exc.Message);
				Assert.AreEqual(64,seq.GetBoardInfo(1));
				Assert.AreEqual(1,seq.GetMajorVersion());
				Assert.AreEqual(0,seq.GetMinorVersion());
			}
		}

		[Test]
		public void RegistersAndGPIOTest()
		{
			using (ManagedCircular cir = new ManagedCircular())
			{
				cir.Open(1);
				cir.BFRegPokeManaged(100,7);
				Assert.AreEqual(7,cir.BFRegPeekManaged(100));
				ApplicationException exc = Assert.Throws<ApplicationException>(() => cir.BFRegPokeManaged(5000,1));
				Assert.AreEqual("Illegal frame grabber register ID, 5000.",exc.Message);

				cir.SetGPOut(6,1);
				// The output set through SetGPOut is read back through register 1886, and the
				// value poked into register 1509 is read through GetGPIn(2).
				Assert.AreEqual(1,cir.BFRegPeekManaged(1886));
				cir.BFRegPokeManaged(1509,1);
				Assert.AreEqual(1,cir.GetGPIn(2));
				// Output 7 is not recognized, while output 6 above was.
				exc = Assert.Throws<ApplicationException>(() => cir.SetGPOut(7,1));
				Assert.AreEqual("Unknown GPOut",exc.Message);
			}
		}

		[Test]
		public void CXPWriteRegTest()
		{
			using (ManagedSequence seq = new ManagedSequence())
			{
				seq.Open(0);
				seq.CXPWriteReg(0x5000,42);
			}
			// A value written through the sequence wrapper is read back through a separate
			// CXPReg.Device on the same board, after the sequence is disposed and its board
			// closed.
			CXPReg.Device device = new CXPReg.Device();
			device.Open(0);
			Assert.AreEqual(42,device.CXPReadReg(0x5000));
			device.Close();

			using (ManagedSequence seq = new ManagedSequence())
			{
				seq.Open(1);
				ApplicationException exc = Assert.Throws<ApplicationException>(() => seq.CXPWriteReg(0x5000,1));
				Assert.AreEqual("CoaXPress specific functions may only be used with CoaXPress boards.",exc.Message);
			}
		}

		[Test]
		public void ExposureControlTest()
		{
			using (ManagedSequence seq = new ManagedSequence())
			{
				seq.Open(0);
				seq.SetExposureControl(1,5,0,true,0);
				// Exposure 0 is out of range, 6 exceeds the period of 5, and trigger mode 9 is
				// unknown; each is checked with the other arguments valid.
				AssertRefused(seq,0,5,0,"The specified exposure period out of range supported by the NTG.");
				AssertRefused(seq,6,5,0,"The specified exposure period exceeds the line/frame period, and cannot be set to the NTG.");
				AssertRefused(seq,1,5,9,"The specifed NTG trigger mode is unknown.");
			}
			using (ManagedSequence seq = new ManagedSequence())
			{
				seq.Open(1);
				// Board 1 has no NTG, so even valid values are refused.
				AssertRefused(seq,1,5,0,"This frame grabber does not have an NTG.");
			}
		}

		/// <summary>
		/// Expects SetExposureControl with asserted-high true and output 0 to throw the given
		/// message.
		/// </summary>
		private static void AssertRefused(ManagedSequence Seq, double Exposure, double Period, uint Trigger, string Message)
		{
			ApplicationException exc = Assert.Throws<ApplicationException>(() => Seq.SetExposureControl(Exposure,Period,Trigger,true,0));
			Assert.AreEqual(Message,exc.Message);
		}
	}
}
