/*
 * Drives the sequence and circular wrappers through start, stop, pause and abort on board 0, then
 * checks frame counts, buffer numbers, timestamps, buffer status and error codes. Each test opens
 * through OpenBoard, sets up buffers, sends AcqCommand, then reads results with WaitForFrameDone,
 * which returns 0 or the timeout code and throws ManagedBFException for any other error. A
 * sequence fills a chosen run of buffers once. A circular acquisition reuses its buffers in turn,
 * so frame n lands in buffer (n - 1) mod count, and frames that reach a buffer still queued or
 * held are counted as overwritten.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NUnit.Framework;

namespace ManagedBidTests
{
	/// <summary>
	/// Sequence and circular acquisition on board 0 of the stand-in: 16 x 4 frames of 8 bits, one
	/// every 5 ms. Commands and error numbers as stubs/selsatro.h names them.
	/// </summary>
	[TestFixture]
	public class AcquisitionTest
	{
		/// <summary>
		/// Command codes for AcqCommand.
		/// </summary>
		private const uint Start = 1, Stop = 2, Abort = 3, Pause = 4;
		/// <summary>
		/// TimedOut equals WaitTimedOut in ManagedBufferInterface, the one nonzero code the wait
		/// calls return instead of throwing.
		/// </summary>
		private const uint TimedOut = 65540, Overwritten = 65541, Aborted = 65543;

		private static void OpenBoard(ManagedBufferInterface Buffers)
		{
			Buffers.Open(0);
			// 16 x 4 pixels at 8 bits is 64 bytes per frame, the size of each user buffer in
			// SequenceTest.
			Buffers.SetAcqFrameSize(16,4);
			// Exposure 1 within a period of 5; ExposureControlTest shows the exposure may not
			// exceed the period.
			Buffers.SetExposureControl(1,5,0,true,0);
		}

		[Test]
		public void SequenceTest()
		{
			byte[][] memory = new byte[4][];
			GCHandle[] pins = new GCHandle[4];
			List<IntPtr> pointers = new List<IntPtr>();
			for (int i = 0; i < 4; i++)
			{
				memory[i] = new byte[64];
				// Pinned so the garbage collector cannot move the arrays while the native side
				// writes frames to their addresses.
				pins[i] = GCHandle.Alloc(memory[i],GCHandleType.Pinned);
				pointers.Add(pins[i].AddrOfPinnedObject());
			}
			using (ManagedSequence seq = new ManagedSequence())
			{
				OpenBoard(seq);
				seq.Setup(pointers,4,0);
				// Start frame 3 with 2 frames would need buffers 3 and 4, but only 0 to 3 exist,
				// so the settings are refused.
				ManagedBFException exc = Assert.Throws<ManagedBFException>(() => seq.SequenceSettings(3,2));
				Assert.AreEqual(65548,exc.GetErrorNumber());
				// Frames go to buffers 1, 2 and 3, leaving buffer 0 untouched, as the check after
				// the loop confirms.
				seq.SequenceSettings(1,3);
				seq.AcqCommand(Start);
				Assert.AreEqual(0,seq.WaitForSequenceDone(2000));
				Assert.AreEqual(3,seq.GetNumberOfFramesAcquired());
				Assert.AreEqual(3,seq.GetCurrentFrameAcquired());

				ManBufferInfo info = new ManBufferInfo();
				double lastTime = 0;
				for (uint n = 1; n <= 3; n++)
				{
					Assert.AreEqual(0,seq.WaitForFrameDone(100,info));
					Assert.AreEqual(n,info.m_BufferNumber);
					Assert.AreEqual(n,info.m_FrameCount);
					Assert.Greater(info.m_TimeStamp.m_TotalSec,lastTime);
					lastTime = info.m_TimeStamp.m_TotalSec;
					for (int i = 0; i < 64; i++)
					{
						// Byte i of frame n is (n + i) truncated to a byte, so each buffer's
						// content identifies the frame that filled it.
						Assert.AreEqual((byte)(n + i),memory[n][i]);
					}
				}
				// All three frames were already waited for, so a fourth wait times out and gets
				// the code back rather than an exception.
				Assert.AreEqual(TimedOut,seq.WaitForFrameDone(20,info));
				Assert.AreEqual(new byte[64],memory[0]);

				seq.GetBufferInfo(2,info);
				Assert.AreEqual(2,info.m_FrameCount);
				// Clearing the records sets the frame counts back to 0; ClearBuffers then zeroes
				// the frame memory itself.
				seq.ClearBufferInfo();
				seq.GetBufferInfo(2,info);
				Assert.AreEqual(0,info.m_FrameCount);
				seq.ClearBuffers();
				Assert.AreEqual(new byte[64],memory[2]);
				// Cleanup undoes Setup, so Start afterwards fails until Setup runs again.
				seq.Cleanup();
				exc = Assert.Throws<ManagedBFException>(() => seq.AcqCommand(Start));
				Assert.AreEqual(65545,exc.GetErrorNumber()); // not set up
				seq.Close();
			}
			// The pins are released only after the using block has disposed the sequence, when
			// nothing native still writes to these arrays.
			foreach (GCHandle pin in pins)
			{
				pin.Free();
			}
		}

		[Test]
		public void CircularTest()
		{
			using (ManagedCircular cir = new ManagedCircular())
			{
				OpenBoard(cir);
				cir.Setup(3,0);
				cir.AcqCommand(Start);
				ManBufferInfo info = new ManBufferInfo();
				uint last = 0;
				for (int k = 0; k < 3; k++)
				{
					Assert.AreEqual(0,cir.WaitForFrameDone(1000,info));
					Assert.Greater(info.m_FrameCount,last);
					// With 3 buffers, frame 1 goes to buffer 0 and frame 4 returns to buffer 0.
					Assert.AreEqual((info.m_FrameCount - 1) % 3,info.m_BufferNumber);
					last = info.m_FrameCount;
				}

				// the reader falls behind: frames land on buffers still queued
				Thread.Sleep(100);
				cir.AcqCommand(Stop);
				Assert.True(cir.GetAcqStartFlag() && cir.GetAcqStopFlag());
				uint acquired = cir.GetNumberOfFramesAcquired();
				Assert.AreEqual(3,cir.GetBufferQueueSize());
				Assert.Greater(cir.GetNumberOfFramesOverwritten(),0);
				// Three frames were waited for and three are still queued, so everything else was
				// overwritten: for example, 25 acquired gives 19 overwritten.
				Assert.AreEqual(acquired - 6,cir.GetNumberOfFramesOverwritten());

				// the queue holds the last three frames, oldest first
				for (uint n = acquired - 2; n <= acquired; n++)
				{
					// Status 1 marks a buffer queued; with 25 acquired, frames 23, 24 and 25 sit
					// in buffers 1, 2 and 0.
					Assert.AreEqual(1,cir.GetBufferStatus((n - 1) % 3));
					Assert.AreEqual(0,cir.WaitForFrameDone(100,info));
					Assert.AreEqual(n,info.m_FrameCount);
					Assert.AreEqual((n - 1) % 3,info.m_BufferNumber);
				}
				Assert.AreEqual(0,cir.GetBufferQueueSize());
			}
		}

		[Test]
		public void HeldBufferTest()
		{
			using (ManagedCircular cir = new ManagedCircular())
			{
				OpenBoard(cir);
				cir.Setup(2,0);
				// Holds buffer 0 (status 2), so the acquisition may not write into it.
				cir.SetBufferStatus(0,2);
				cir.AcqCommand(Start);
				ManBufferInfo info = new ManBufferInfo();
				for (int k = 0; k < 2; k++)
				{
					// frames 1, 3, 5... meet held buffer 0: only buffer 1 fills
					Assert.AreEqual(0,cir.WaitForFrameDone(1000,info));
					Assert.AreEqual(1,info.m_BufferNumber);
					Assert.AreEqual(0,info.m_FrameCount % 2);
				}
				cir.AcqCommand(Stop);
				Assert.AreEqual(2,cir.GetBufferStatus(0));
				// Receiving frames 2 and 4 means frames 1 and 3 hit the held buffer, so at least
				// two were overwritten.
				Assert.GreaterOrEqual(cir.GetNumberOfFramesOverwritten(),2);

				cir.SetBufferStatus(0,0);
				Assert.AreEqual(0,cir.GetBufferStatus(0));
				// Only buffers 0 and 1 exist after Setup(2,0), so index 2 is refused.
				Assert.Throws<ManagedBFException>(() => cir.SetBufferStatus(2,2));
			}
		}

		[Test]
		public void PauseTest()
		{
			using (ManagedCircular cir = new ManagedCircular())
			{
				OpenBoard(cir);
				cir.Setup(2,0);
				cir.AcqCommand(Start);
				ManBufferInfo info = new ManBufferInfo();
				Assert.AreEqual(0,cir.WaitForFrameDone(1000,info));
				cir.AcqCommand(Pause);
				Assert.True(cir.GetAcqPauseFlag());
				uint acquired = cir.GetNumberOfFramesAcquired();
				// 30 ms spans six 5 ms frame periods, long enough for a count that stayed flat to
				// show the pause held.
				Thread.Sleep(30);
				Assert.AreEqual(acquired,cir.GetNumberOfFramesAcquired());
				cir.AcqCommand(Start);
				Assert.False(cir.GetAcqPauseFlag());
				Thread.Sleep(30);
				Assert.Greater(cir.GetNumberOfFramesAcquired(),acquired);
			}
		}

		[Test]
		public void ErrorModeHaltTest()
		{
			using (ManagedCircular cir = new ManagedCircular())
			{
				OpenBoard(cir);
				// Must come before Setup, because Setup hands the current error mode to the native
				// circular setup.
				cir.SetCircularErrorMode(1);
				cir.Setup(2,0);
				cir.AcqCommand(Start);
				Assert.AreEqual(Overwritten,cir.WaitForError());
				Assert.AreEqual(Overwritten,cir.GetError());
				// With two buffers and no reader, frame 3 lands on queued buffer 0; halting then
				// stops at 3 acquired and 1 overwritten.
				Assert.AreEqual(3,cir.GetNumberOfFramesAcquired());
				Assert.AreEqual(1,cir.GetNumberOfFramesOverwritten());

				ManBufferInfo info = new ManBufferInfo();
				Assert.AreEqual(0,cir.WaitForFrameDone(100,info));
				Assert.AreEqual(0,cir.WaitForFrameDone(100,info));
				// The two queued frames come back normally; the third wait reports the halt by
				// throwing, since only a timeout is returned.
				ManagedBFException exc = Assert.Throws<ManagedBFException>(() => cir.WaitForFrameDone(100,info));
				Assert.AreEqual(Overwritten,exc.GetErrorNumber());
			}
		}

		[Test]
		public void WaitForErrorTest()
		{
			using (ManagedSequence seq = new ManagedSequence())
			{
				OpenBoard(seq);
				seq.Setup(2,0);
				seq.AcqCommand(Start);
				// Setup(2,0) with no sequence settings runs two frames, then ends.
				Assert.AreEqual(0,seq.WaitForError()); // the sequence ended with no error
				Assert.AreEqual(0,seq.GetError());
				Assert.AreEqual(2,seq.GetNumberOfFramesAcquired());
			}
			using (ManagedCircular cir = new ManagedCircular())
			{
				OpenBoard(cir);
				cir.Setup(2,0);
				cir.AcqCommand(Start);
				cir.AcqCommand(Abort);
				Assert.True(cir.GetAcqAbortFlag());
				Assert.AreEqual(Aborted,cir.WaitForError());
				Assert.AreEqual(Aborted,cir.GetError());
				cir.AcqCommand(Start);
				cir.AcqCommand(Stop);
				// Restarting after an abort and then stopping clears the reported error back to 0.
				Assert.AreEqual(0,cir.WaitForError()); // stopped with no error
			}
		}
	}
}
