/*
 * Wraps a native frame-grabber buffer library so managed code can drive it through pointers to
 * native objects. ManagedBufferInterface holds a pointer to a native sequence object or a native
 * circular object. Its shared methods try the sequence pointer first, then the circular one, and
 * throw ApplicationException when neither is set. Board-register calls go through a board handle
 * read from the start of whichever native object is present. ManagedSequence and ManagedCircular
 * each allocate and construct their native object in the constructor and reset and free it in
 * Dispose(true), and they throw NotSupportedException for members that do not apply to their mode.
 * ManagedBFException wraps a native error number, and the remaining types support exceptions,
 * string marshaling and handlers that run at domain unload or process exit.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;
using System.Collections.Generic;

/// <summary>
/// Exception that keeps its error number in a 4-byte native block rather than in a managed field.
/// GetErrorNumber and ShowErrorMsg dereference that block, so they rely on the constructor's
/// allocation having succeeded and on Dispose not having run yet.
/// </summary>
public class ManagedBFException : Exception, IDisposable
{
	// Methods
	public unsafe ManagedBFException(uint ErrorNum)
	{
		// The 4 bytes match BFException's declared layout size. If the allocation returns null, no
		// number is stored and the field is left null.
		BFException* exception = (BFException*)NativeMethods.AllocateMemory(4);
		if (exception != null)
		{
			exception->ErrorNumber = (int)ErrorNum;
		}
		m_pUnmanagedBFException = exception;
	}
	
	/// <summary>
	/// Same as the other constructor, but the stored error number is 0.
	/// </summary>
	public unsafe ManagedBFException()
	{
		BFException* exception = (BFException*)NativeMethods.AllocateMemory(4);
		if (exception != null)
		{
			exception->ErrorNumber = 0;
		}
		m_pUnmanagedBFException = exception;
	}
	
	private unsafe void ReleaseUnmanagedException()
	{
		if (m_pUnmanagedBFException != null)
		{
			NativeMethods.FreeMemory(m_pUnmanagedBFException);
		}
		// Clearing the pointer turns a second release into a no-op instead of a second free of the
		// same block.
		m_pUnmanagedBFException = null;
	}
	
	public unsafe uint ShowErrorMsg()
	{
		// Passes null as the first argument together with the stored number, and returns the
		// native call's result unchanged.
		return NativeMethods.BiErrorShow(null, (uint)m_pUnmanagedBFException->ErrorNumber);
	}
	
	public unsafe uint GetErrorNumber()
	{
		return (uint)m_pUnmanagedBFException->ErrorNumber;
	}
	
	/// <summary>
	/// The class declares no finalizer, so the native block is freed only through an explicit
	/// Dispose() call.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			ReleaseUnmanagedException();
		}
	}
	
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	
	// Fields
	private unsafe BFException* m_pUnmanagedBFException;
}

/// <summary>
/// Plain holder for time fields, all zeroed by the constructor. The seconds, minutes and hours are
/// kept separate from the high-resolution count and the double total.
/// </summary>
public class BFTimeManaged
{
	// Methods
	public BFTimeManaged()
	{
		m_uSec = 0;
		m_Sec = 0;
		m_Min = 0;
		m_Hour = 0;
		m_HighResCount = 0;
		m_TotalSec = 0;
	}
	
	// Fields
	public uint m_uSec;
	public uint m_Sec;
	public uint m_Min;
	public uint m_Hour;
	public ulong m_HighResCount;
	public double m_TotalSec;
}

public abstract partial class ManagedBufferInterface : IDisposable
{
	// Methods
	public abstract void Setup(List<IntPtr> BufPtrList, uint NumberOfBuffers, uint Options);
	public abstract unsafe void Setup(byte** MemPtrArray, uint NumberOfBuffers, uint Options);
	public abstract void Setup(uint NumberOfBuffers, uint Options, uint Alignment);
	public abstract void Setup(uint NumberOfBuffers, uint Options);
	public abstract void Cleanup();
	public abstract uint WaitForFrameDone(uint Timeout);
	public abstract uint WaitForFrameDone(uint Timeout, ManBufferInfo BufInfo);
	public abstract uint WaitForSequenceDone(uint Timeout);
	public abstract void GetBufferInfo(uint BufferNumber, ManBufferInfo BufInfo);
	public abstract void ClearBufferInfo();
	public abstract void SequenceSettings(uint StartFrame, uint NumberOfFrames);
	public abstract uint GetCurrentFrameAcquired();
	public abstract void SetCircularErrorMode(uint ErrorMode);
	public abstract uint GetBufferQueueSize();
	public abstract uint SetBufferStatus(uint BufferNumber, uint Status);
	public abstract uint GetBufferStatus(uint BufferNumber);
	
	/// <summary>
	/// Releases the native buffer through whichever object exists, sequence first. It neither frees
	/// the object's memory nor clears the pointer, so Dispose is still needed afterwards.
	/// </summary>
	public unsafe void Close()
	{
		if (m_pUnmanagedSeqClass != null)
		{
			NativeMethods.ReleaseBuffer((BufferInterface*)m_pUnmanagedSeqClass);
		}
		else if (m_pUnmanagedCirClass != null)
		{
			NativeMethods.ReleaseBuffer((BufferInterface*)m_pUnmanagedCirClass);
		}
		else
		{
			// Reached when the constructor's allocation returned null, or after Dispose has set
			// both pointers to null.
			throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
		}
	}
	
	/// <summary>
	/// Passes the inquiry value through unchanged and returns whatever the native call reports.
	/// </summary>
	public unsafe uint GetBoardInfo(uint brdInqVar)
	{
		if (m_pUnmanagedSeqClass != null)
		{
			return NativeMethods.BufferGetBoardInfo((BufferInterface*)m_pUnmanagedSeqClass, brdInqVar);
		}
		if (m_pUnmanagedCirClass != null)
		{
			return NativeMethods.BufferGetBoardInfo((BufferInterface*)m_pUnmanagedCirClass, brdInqVar);
		}
		throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
	}
	
	/// <summary>
	/// Wraps the raw board handle in an IntPtr. It throws in the same cases as
	/// GetBoardHandleInternal, including when the handle is null.
	/// </summary>
	public unsafe IntPtr GetBoardHandle()
	{
		return new IntPtr(GetBoardHandleInternal());
	}
	
	public unsafe uint GetNumberOfFramesAcquired()
	{
		if (m_pUnmanagedSeqClass != null)
		{
			return NativeMethods.BufferGetNumberOfFramesAcquired((BufferInterface*)m_pUnmanagedSeqClass);
		}
		if (m_pUnmanagedCirClass != null)
		{
			return NativeMethods.BufferGetNumberOfFramesAcquired((BufferInterface*)m_pUnmanagedCirClass);
		}
		throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
	}
	
	public unsafe uint GetNumberOfFramesOverwritten()
	{
		if (m_pUnmanagedSeqClass != null)
		{
			return NativeMethods.BufferGetNumberOfFramesOverwritten((BufferInterface*)m_pUnmanagedSeqClass);
		}
		if (m_pUnmanagedCirClass != null)
		{
			return NativeMethods.BufferGetNumberOfFramesOverwritten((BufferInterface*)m_pUnmanagedCirClass);
		}
		throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
	}
	
	public unsafe void ClearBuffers()
	{
		if (m_pUnmanagedSeqClass != null)
		{
			NativeMethods.ResetBuffer((BufferInterface*)m_pUnmanagedSeqClass);
		}
		else if (m_pUnmanagedCirClass != null)
		{
			NativeMethods.ResetBuffer((BufferInterface*)m_pUnmanagedCirClass);
		}
		else
		{
			throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
		}
	}
	
	public unsafe bool GetAcqStartFlag()
	{
		if (m_pUnmanagedSeqClass != null)
		{
			// Any nonzero native value counts as true. The other flag getters below use the same
			// rule.
			return NativeMethods.BufferGetAcqStartFlag((BufferInterface*)m_pUnmanagedSeqClass) != 0;
		}
		if (m_pUnmanagedCirClass != null)
		{
			return NativeMethods.BufferGetAcqStartFlag((BufferInterface*)m_pUnmanagedCirClass) != 0;
		}
		throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
	}
	
	public unsafe bool GetAcqStopFlag()
	{
		if (m_pUnmanagedSeqClass != null)
		{
			return NativeMethods.BufferGetAcqStopFlag((BufferInterface*)m_pUnmanagedSeqClass) != 0;
		}
		if (m_pUnmanagedCirClass != null)
		{
			return NativeMethods.BufferGetAcqStopFlag((BufferInterface*)m_pUnmanagedCirClass) != 0;
		}
		throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
	}
	
	public unsafe bool GetAcqAbortFlag()
	{
		if (m_pUnmanagedSeqClass != null)
		{
			return NativeMethods.BufferGetAcqAbortFlag((BufferInterface*)m_pUnmanagedSeqClass) != 0;
		}
		if (m_pUnmanagedCirClass != null)
		{
			return NativeMethods.BufferGetAcqAbortFlag((BufferInterface*)m_pUnmanagedCirClass) != 0;
		}
		throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
	}
	
	public unsafe bool GetAcqPauseFlag()
	{
		if (m_pUnmanagedSeqClass != null)
		{
			return NativeMethods.BufferGetAcqPauseFlag((BufferInterface*)m_pUnmanagedSeqClass) != 0;
		}
		if (m_pUnmanagedCirClass != null)
		{
			return NativeMethods.BufferGetAcqPauseFlag((BufferInterface*)m_pUnmanagedCirClass) != 0;
		}
		throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
	}
	
	public unsafe uint GetMajorVersion()
	{
		if (m_pUnmanagedSeqClass != null)
		{
			return NativeMethods.BufferGetMajorVersion((BufferInterface*)m_pUnmanagedSeqClass);
		}
		if (m_pUnmanagedCirClass != null)
		{
			return NativeMethods.BufferGetMajorVersion((BufferInterface*)m_pUnmanagedCirClass);
		}
		throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
	}
	
	public unsafe uint GetMinorVersion()
	{
		if (m_pUnmanagedSeqClass != null)
		{
			return NativeMethods.BufferGetMinorVersion((BufferInterface*)m_pUnmanagedSeqClass);
		}
		if (m_pUnmanagedCirClass != null)
		{
			return NativeMethods.BufferGetMinorVersion((BufferInterface*)m_pUnmanagedCirClass);
		}
		throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
	}
	
	/// <summary>
	/// Maps a general-purpose output index to a register ID before poking the value. Indices 0 to 5
	/// map to consecutive IDs 1482 to 1487, and index 6 maps to 1886. For example, GPOut 3 selects
	/// 1485.
	/// </summary>
	public unsafe void SetGPOut(uint GPOut, uint Val)
	{
		uint regId;
		switch (GPOut)
		{
			case 0:
				regId = 1482;
				break;
			case 1:
				regId = 1483;
				break;
			case 2:
				regId = 1484;
				break;
			case 3:
				regId = 1485;
				break;
			case 4:
				regId = 1486;
				break;
			case 5:
				regId = 1487;
				break;
			case 6:
				regId = 1886;
				break;
			default:
				// An index outside 0 to 6 throws before the board handle is even looked up.
				throw new ApplicationException("Unknown GPOut");
		}
		// A nonzero result from the poke is treated as failure.
		if (NativeMethods.BFRegPoke(GetBoardHandleInternal(), regId, Val) != 0)
		{
			throw new ApplicationException("Error changing GPOut");
		}
	}
	
	/// <summary>
	/// Maps an input index from 0 to 4 to a register ID; the IDs are not in order, for example GPIn
	/// 2 selects 1509. The raw peek result is returned with no error check.
	/// </summary>
	public unsafe uint GetGPIn(uint GPIn)
	{
		uint regId;
		switch (GPIn)
		{
			case 0:
				regId = 1774;
				break;
			case 1:
				regId = 1508;
				break;
			case 2:
				regId = 1509;
				break;
			case 3:
				regId = 1690;
				break;
			case 4:
				regId = 1876;
				break;
			default:
				throw new ApplicationException("Unknown GPIn");
		}
		return NativeMethods.BFRegPeek(GetBoardHandleInternal(), regId);
	}
	
	/// <summary>
	/// Reads any register ID with no range check, unlike GetGPIn.
	/// </summary>
	public unsafe uint BFRegPeekManaged(uint RegId)
	{
		return NativeMethods.BFRegPeek(GetBoardHandleInternal(), RegId);
	}
	
	/// <summary>
	/// Only the poke's nonzero return is checked; the message reports the ID that was passed in.
	/// </summary>
	public unsafe void BFRegPokeManaged(uint RegId, uint Value)
	{
		if (NativeMethods.BFRegPoke(GetBoardHandleInternal(), RegId, Value) != 0)
		{
			throw new ApplicationException("Illegal frame grabber register ID, " + RegId + ".");
		}
	}
	
	/// <summary>
	/// Refuses to write unless the native check reports a CoaXPress board. It then passes the fixed
	/// value 255 together with the caller's address and value.
	/// </summary>
	public unsafe void CXPWriteReg(uint Address, uint Value)
	{
		void*** boardHandle = GetBoardHandleInternal();
		if (NativeMethods.BFIsKbnCXP(boardHandle) == 0)
		{
			throw new ApplicationException("CoaXPress specific functions " + "may only be used with CoaXPress boards.");
		}
		if (NativeMethods.BFCXPWriteReg(boardHandle, 255, Address, Value) != 0)
		{
			throw new ApplicationException("Error writing a register on " + "the CoaXPress device.");
		}
	}
	
	/// <summary>
	/// Blocks in native code until an error is reported, then returns 0 in place of one specific
	/// code for each mode. For example, a circular object returning 65542 yields 0, while a
	/// sequence object returning 65542 passes through as 65542.
	/// </summary>
	public unsafe uint WaitForError()
	{
		uint error;
		if (m_pUnmanagedSeqClass != null)
		{
			error = NativeMethods.SequenceWaitForError(m_pUnmanagedSeqClass);
			if (error == 65539)
			{
				return 0;
			}
			return error;
		}
		if (m_pUnmanagedCirClass != null)
		{
			error = NativeMethods.CircularWaitForError(m_pUnmanagedCirClass);
			if (error == 65542)
			{
				return 0;
			}
			return error;
		}
		throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
	}
	
	/// <summary>
	/// Unlike WaitForError, this returns the native code with no remapping.
	/// </summary>
	public unsafe uint GetError()
	{
		if (m_pUnmanagedSeqClass != null)
		{
			return NativeMethods.SequenceGetError(m_pUnmanagedSeqClass);
		}
		if (m_pUnmanagedCirClass != null)
		{
			return NativeMethods.CircularGetError(m_pUnmanagedCirClass);
		}
		throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
	}
	
	/// <summary>
	/// Converts the bool to 1 or 0 for the native call. A result of 0 returns normally, the four
	/// listed codes raise specific messages, and any other nonzero result raises the generic
	/// message.
	/// </summary>
	public unsafe void SetExposureControl(double ExposurePeriod, double LineFramePeriod, uint TriggerMode, bool AssertedHigh, uint OutputSignal)
	{
		uint result = NativeMethods.CiConExposureControlSet(GetBoardHandleInternal(), ExposurePeriod, LineFramePeriod, TriggerMode, AssertedHigh ? 1 : 0, OutputSignal);
		switch (result)
		{
			case 0:
				return;
			case 65623:
				throw new ApplicationException("This frame grabber does not have an NTG.");
			case 65624:
				throw new ApplicationException("The specified exposure period out of range supported by the NTG.");
			case 65625:
				throw new ApplicationException("The specified exposure period exceeds the line/frame period, and cannot be set to the NTG.");
			case 65626:
				throw new ApplicationException("The specifed NTG trigger mode is unknown.");
		}
		throw new ApplicationException("Unexpected error setting the NTG values.");
	}
	
	public unsafe void SetAcqFrameSize(uint XSize, uint YSize)
	{
		// The fourth argument is always 0. Any nonzero result throws.
		if (NativeMethods.CiAqFrameSize(GetBoardHandleInternal(), XSize, YSize, 0) != 0)
		{
			throw new ApplicationException("Frame size can not be changed");
		}
	}
	
	/// <summary>
	/// Reads the first pointer-sized field of the native object as the board handle, preferring the
	/// sequence object over the circular one. Every register, GPIO, exposure and frame-size method
	/// depends on this lookup.
	/// </summary>
	protected unsafe void*** GetBoardHandleInternal()
	{
		void*** boardHandle;
		if (m_pUnmanagedSeqClass != null)
		{
			boardHandle = *(void****)m_pUnmanagedSeqClass;
		}
		else if (m_pUnmanagedCirClass != null)
		{
			boardHandle = *(void****)m_pUnmanagedCirClass;
		}
		else
		{
			throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
		}
		if (boardHandle == null)
		{
			throw new ApplicationException("No board handle could be " + "retrieved for the managed instance.");
		}
		return boardHandle;
	}
	
	/// <summary>
	/// Derived classes override this and call it last, so their own native object is released
	/// before ReleaseUnmanagedResources runs.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			ReleaseUnmanagedResources();
		}
	}
	
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	
	// Fields
	protected unsafe SequenceInterface* m_pUnmanagedSeqClass;
	protected unsafe CircularInterface* m_pUnmanagedCirClass;
	/// <summary>
	/// ReleaseSequence resets both counters to 0.
	/// </summary>
	protected uint m_NumBuffers;
	protected uint m_BufferCount;
	protected unsafe NativeRegisterLookup* m_pBFRegLookupTable;
}

public partial class ManagedSequence : ManagedBufferInterface
{
	// Methods
	public unsafe ManagedSequence()
	{
		// Builds the native sequence object in place inside a fixed 768-byte block. If
		// ConstructSequence throws, initialized stays false and the inner finally frees the block.
		// If anything fails before constructed is set, base.Dispose(true) runs.
		bool constructed = false;
		try
		{
			SequenceInterface* memory = (SequenceInterface*)NativeMethods.AllocateMemory(768);
			bool initialized = false;
			SequenceInterface* sequence = null;
			try
			{
				if (memory != null)
				{
					// When the allocation returns null, the object is never constructed, so the
					// pointer stays null and the shared methods later throw ApplicationException.
					sequence = NativeMethods.ConstructSequence(memory);
				}
				initialized = true;
			}
			finally
			{
				if (!initialized)
				{
					NativeMethods.FreeMemory(memory);
				}
			}
			// Stores the pointer returned by ConstructSequence rather than the raw block.
			m_pUnmanagedSeqClass = sequence;
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				base.Dispose(true);
			}
		}
	}
	
	/// <summary>
	/// The handle is reset before the memory is freed, because the reset still needs the object.
	/// Clearing the pointer makes a repeated release a no-op.
	/// </summary>
	private unsafe void ReleaseSequence()
	{
		if (m_pUnmanagedSeqClass != null)
		{
			NativeMethods.ResetSequenceHandle(m_pUnmanagedSeqClass);
			NativeMethods.FreeMemory(m_pUnmanagedSeqClass);
		}
		m_pUnmanagedSeqClass = null;
		m_NumBuffers = 0;
		m_BufferCount = 0;
	}
	
	public override void SetCircularErrorMode(uint ErrorMode)
	{
		throw new NotSupportedException("Setting the error mode is not " + "supported in sequence acquisition.");
	}
	
	public override uint WaitForFrameDone(uint Timeout)
	{
		// Delegates to the two-argument overload with a fresh ManBufferInfo that the caller never
		// sees.
		return WaitForFrameDone(Timeout, new ManBufferInfo());
	}
	
	public override unsafe uint GetCurrentFrameAcquired()
	{
		return NativeMethods.SequenceGetCurrentFrameAcquired(m_pUnmanagedSeqClass);
	}
	
	public override uint GetBufferQueueSize()
	{
		throw new NotSupportedException("GetBufferQueueSize is not " + "supported in sequence acquisition.");
	}
	
	public override uint SetBufferStatus(uint BufferNumber, uint Status)
	{
		throw new NotSupportedException("SetBufferStatus is not " + "supported in sequence acquisition.");
	}
	
	public override uint GetBufferStatus(uint BufferNumber)
	{
		throw new NotSupportedException("GetBufferStatus is not " + "supported in sequence acquisition.");
	}
	
	/// <summary>
	/// The try/finally ensures base cleanup runs even when releasing the native sequence throws.
	/// The attribute lets exceptions raised by native code as corrupted-state exceptions be handled
	/// here.
	/// </summary>
	[HandleProcessCorruptedStateExceptions]
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			try
			{
				ReleaseSequence();
			}
			finally
			{
				base.Dispose(true);
			}
		}
		else
		{
			base.Dispose(false);
		}
	}
}

public partial class ManagedCircular : ManagedBufferInterface
{
	// Methods
	public unsafe ManagedCircular()
	{
		// Same construction pattern as ManagedSequence, using its own 768-byte block. It also
		// starts the error mode at 0.
		bool constructed = false;
		try
		{
			CircularInterface* memory = (CircularInterface*)NativeMethods.AllocateMemory(768);
			bool initialized = false;
			CircularInterface* circular = null;
			try
			{
				if (memory != null)
				{
					// A null allocation leaves circular null, which the shared methods later
					// reject with ApplicationException.
					circular = NativeMethods.ConstructCircular(memory);
				}
				initialized = true;
			}
			finally
			{
				if (!initialized)
				{
					NativeMethods.FreeMemory(memory);
				}
			}
			m_pUnmanagedCirClass = circular;
			m_ErrorMode = 0;
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				base.Dispose(true);
			}
		}
	}
	
	/// <summary>
	/// Resets the native handle before freeing it. Unlike ReleaseSequence, it does not touch the
	/// buffer counters.
	/// </summary>
	private unsafe void ReleaseCircular()
	{
		if (m_pUnmanagedCirClass != null)
		{
			NativeMethods.ResetCircularHandle(m_pUnmanagedCirClass);
			NativeMethods.FreeMemory(m_pUnmanagedCirClass);
		}
		m_pUnmanagedCirClass = null;
	}
	
	public override uint WaitForSequenceDone(uint Timeout)
	{
		throw new NotSupportedException("WaitForSequenceDone is not supported " + "in circular acquisition.");
	}
	
	public override void SetCircularErrorMode(uint ErrorMode)
	{
		// Only records the mode in m_ErrorMode; no native call is made here.
		m_ErrorMode = ErrorMode;
	}
	
	public override uint WaitForFrameDone(uint Timeout)
	{
		return WaitForFrameDone(Timeout, new ManBufferInfo());
	}
	
	public override void GetBufferInfo(uint BufferNumber, ManBufferInfo BufInfo)
	{
		throw new NotSupportedException("GetBufferInfo is not supported " + "in circular acquisition.");
	}
	
	public override void ClearBufferInfo()
	{
		throw new NotSupportedException("ClearBufferInfo is not supported " + "in circular acquisition.");
	}
	
	public override void SequenceSettings(uint StartFrame, uint NumberOfFrames)
	{
		throw new NotSupportedException("SequenceSettings is not supported " + "in circular acquisition.");
	}
	
	public override uint GetCurrentFrameAcquired()
	{
		throw new NotSupportedException("Get current frame acquired is not supported " + "in circular acquisition.");
	}
	
	public override unsafe uint GetBufferQueueSize()
	{
		// Reads the queue size through the common buffer interface by casting the circular
		// pointer.
		return NativeMethods.BufferGetQueueSize((BufferInterface*)m_pUnmanagedCirClass);
	}
	
	/// <summary>
	/// Mirrors ManagedSequence.Dispose: the native circular object is released first, and base
	/// cleanup still runs if that release throws.
	/// </summary>
	[HandleProcessCorruptedStateExceptions]
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			try
			{
				ReleaseCircular();
			}
			finally
			{
				base.Dispose(true);
			}
		}
		else
		{
			base.Dispose(false);
		}
	}
	
	// Fields
	private uint m_ErrorMode;
}

/// <summary>
/// Its 4-byte size matches the allocation made by ManagedBFException.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct BFException
{
	// Fields
	internal int ErrorNumber;
}

namespace msclr
{
	namespace interop
	{
		/// <summary>
		/// Empty base type for the marshaling helpers; its static flag starts as true.
		/// </summary>
		internal class context_node_base
		{
			
			// Methods
			public context_node_base()
			{
			}
			
			// Fields
			public static bool _Needs_Context = true;
		}
		
		/// <summary>
		/// Owns a list of helper objects and disposes every IDisposable in it, in list order.
		/// Entries that are not disposable are skipped.
		/// </summary>
		internal class marshal_context : IDisposable
		{
			// Methods
			public marshal_context()
			{
			}
			
			protected virtual void Dispose(bool disposing)
			{
				if (disposing)
				{
					CleanUp();
				}
			}
			
			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
			
			private void CleanUp()
			{
				// The list is not emptied after it is walked.
				foreach (object item in _clean_up_list)
				{
					IDisposable disposable = item as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			
			// Fields
			internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();
		}
	}
}

/// <summary>
/// Frees the held pointer whether disposal is explicit or not; both branches end in the same
/// FreeMemory call.
/// </summary>
internal class NativeMemoryHandle : msclr.interop.context_node_base, IDisposable
{
	// Methods
	[HandleProcessCorruptedStateExceptions]
	protected virtual unsafe void Dispose(bool disposing)
	{
		if (disposing)
		{
			NativeMethods.FreeMemory(_ptr);
		}
		else
		{
			ReleasePointer();
		}
	}
	
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	
	private unsafe void ReleasePointer()
	{
		NativeMethods.FreeMemory(_ptr);
	}
	
	// Fields
	private unsafe sbyte* _ptr;
}

/// <summary>
/// Copies the managed string into UTF-16 unmanaged memory and writes its address into the caller's
/// slot. That address stays valid only until this object is disposed.
/// </summary>
internal class UnmanagedStringMarshaler : msclr.interop.context_node_base, IDisposable
{
	// Methods
	public unsafe UnmanagedStringMarshaler(char** _to_object, string _from_object)
	{
		_ip = Marshal.StringToHGlobalUni(_from_object);
		*_to_object = (char*)_ip.ToPointer();
	}
	
	[HandleProcessCorruptedStateExceptions]
	protected virtual void Dispose(bool disposing)
	{
		// Frees the string whatever the disposing flag is.
		FreeString();
	}
	
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	
	private void FreeString()
	{
		// StringToHGlobalUni returns IntPtr.Zero for a null string, so in that case nothing is
		// freed.
		if (_ip != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(_ip);
		}
	}
	
	// Fields
	private IntPtr _ip;
}

namespace CrtImplementationDetails
{
	/// <summary>
	/// Plain internal exception with the standard constructor set, including the serialization
	/// constructor.
	/// </summary>
	[Serializable]
	internal class Exception : System.Exception
	{
		// Methods
		protected Exception(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
		
		public Exception(string message, System.Exception innerException) : base(message, innerException)
		{
		}
		
		public Exception(string message) : base(message)
		{
		}
	}
	
	/// <summary>
	/// Its Nested constant holds the text describing a second exception that followed the primary
	/// load failure.
	/// </summary>
	[Serializable]
	internal class ModuleLoadException : System.Exception
	{
		// Methods
		protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
		
		public ModuleLoadException(string message, System.Exception innerException) : base(message, innerException)
		{
		}
		
		public ModuleLoadException(string message) : base(message)
		{
		}
		
		// Constants
		public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
	}
	
	/// <summary>
	/// Carries a second exception beside the inner one. It is serialized under the key
	/// "NestedException", and the serialization constructor reads it back from the same key.
	/// </summary>
	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		// Methods
		protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
		}
		
		public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException) : base(message, innerException)
		{
			NestedException = nestedException;
		}
		
		public override string ToString()
		{
			string innerExceptionInfo;
			string nestedExceptionInfo;
			if (InnerException != null)
			{
				innerExceptionInfo = InnerException.ToString();
			}
			else
			{
				innerExceptionInfo = string.Empty;
			}
			if (NestedException != null)
			{
				nestedExceptionInfo = NestedException.ToString();
			}
			else
			{
				nestedExceptionInfo = string.Empty;
			}
			// The format arguments are the type, the message, the inner exception text and the
			// nested exception text. A null inner or nested exception becomes an empty section
			// between its start and end markers.
			return string.Format(formatString, GetType(), Message, innerExceptionInfo, nestedExceptionInfo);
		}
		
		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// Must use the same key that the serialization constructor reads, or deserialization
			// cannot find the value.
			info.AddValue("NestedException", NestedException, typeof(System.Exception));
		}
		
		// Properties
		public System.Exception NestedException
		{
			get
			{
				return _NestedException;
			}
			
			set
			{
				_NestedException = value;
			}
		}
		
		// Fields
		private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
		private System.Exception _NestedException;
	}
	
	/// <summary>
	/// Keeps event handlers on a stack and runs them when the domain unloads or the process exits.
	/// Because a Stack enumerates from the top, handlers run in reverse order of registration: if A
	/// then B are added, B runs first.
	/// </summary>
	internal class ModuleUninitializer : Stack
	{
		// Methods
		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool lockTaken = false;
			// Prepares the delegate ahead of time, and Monitor.Enter with lockTaken ensures Exit
			// is called only when the lock was actually acquired.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				Monitor.Enter(@lock, ref lockTaken);
				RuntimeHelpers.PrepareDelegate(handler);
				Push(handler);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(@lock);
				}
			}
		}
		
		[SecurityCritical]
		static ModuleUninitializer()
		{
			// The lock object is created before the singleton so that AddHandler always has
			// something to lock on.
			@lock = new object();
			_ModuleUninitializer = new ModuleUninitializer();
		}
		
		[SecurityCritical]
		[PrePrepareMethod]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			IEnumerator enumerator;
			IDisposable disposable;
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				Monitor.Enter(@lock, ref lockTaken);
				{
					enumerator = GetEnumerator();
					try
					{
						// Each handler receives the source and arguments of the triggering event,
						// and all of them run while the lock is held.
						while (enumerator.MoveNext())
						{
							((EventHandler)enumerator.Current).Invoke(source, arguments);
						}
					}
					finally
					{
						disposable = enumerator as IDisposable;
						if (disposable != null)
						{
							disposable.Dispose();
						}
					}
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(@lock);
				}
			}
		}
		
		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			EventHandler eventhandler = new EventHandler(SingletonDomainUnload);
			// The same method is subscribed to both DomainUnload and ProcessExit.
			AppDomain.CurrentDomain.DomainUnload += eventhandler;
			AppDomain.CurrentDomain.ProcessExit += eventhandler;
		}
		
		// Fields
		internal static ModuleUninitializer _ModuleUninitializer;
		private static object @lock;
	}
	
	/// <summary>
	/// Exception with only a parameterless constructor and a serialization constructor, so it
	/// carries no custom message.
	/// </summary>
	[Serializable]
	internal class OpenMPWithMultipleAppdomainsException : System.Exception
	{
		// Methods
		protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
		
		public OpenMPWithMultipleAppdomainsException()
		{
		}
	}
}
