/*
 * Shared base for the sequence and circular wrappers. Each call goes to whichever native object
 * pointer is set, sequence first, and native error numbers become ManagedBFException through
 * ThrowError. WaitForFrame returns the timeout code instead of throwing and copies the native
 * frame record into the ManBufferInfo only when the wait succeeded.
 */
using System;

public abstract partial class ManagedBufferInterface
{
	// Methods
	public unsafe void Open(uint BoardNumber)
	{
		// The sequence pointer is tested first; if neither pointer is set, the instance has no
		// native object and ApplicationException is thrown.
		if (m_pUnmanagedSeqClass != null)
		{
			ThrowError(NativeMethods.BufferOpen((BufferInterface*)m_pUnmanagedSeqClass, BoardNumber));
		}
		else if (m_pUnmanagedCirClass != null)
		{
			ThrowError(NativeMethods.BufferOpen((BufferInterface*)m_pUnmanagedCirClass, BoardNumber));
		}
		else
		{
			throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
		}
	}
	
	// Command: 1 start, 2 stop, 3 abort, 4 pause
	public unsafe void AcqCommand(uint Command)
	{
		if (m_pUnmanagedSeqClass != null)
		{
			ThrowError(NativeMethods.BufferAcqCommand((BufferInterface*)m_pUnmanagedSeqClass, Command));
		}
		else if (m_pUnmanagedCirClass != null)
		{
			ThrowError(NativeMethods.BufferAcqCommand((BufferInterface*)m_pUnmanagedCirClass, Command));
		}
		else
		{
			throw new ApplicationException("A unmanaged sequence or " + "circular instance could not be found.");
		}
	}
	
	private unsafe void ReleaseUnmanagedResources()
	{
		if (m_pBFRegLookupTable != null)
		{
			NativeMethods.FreeMemory(m_pBFRegLookupTable);
		}
		// Nulled after freeing, so a repeated call neither frees the block twice nor touches a
		// stale pointer.
		m_pBFRegLookupTable = null;
	}
	
	protected static void ThrowError(uint Error)
	{
		// Zero means success; any other value, including the timeout, throws unless the caller
		// filters it out first.
		if (Error != 0)
		{
			throw new ManagedBFException(Error);
		}
	}
	
	// Waits for the oldest frame done and not yet waited for; a timeout is returned, other errors thrown.
	protected static unsafe uint WaitForFrame(BufferInterface* Buffer, uint Timeout, ManBufferInfo BufInfo)
	{
		BFBufferInfo info;
		uint error = NativeMethods.BufferWaitForFrameDone(Buffer, Timeout, &info);
		// On a timeout, BufInfo is left untouched. On other errors, ThrowError exits before the
		// copy, so BufInfo only ever receives a completed record.
		if (error != WaitTimedOut)
		{
			ThrowError(error);
			CopyBufferInfo(&info, BufInfo);
		}
		return error;
	}
	
	/// <summary>
	/// Copies field by field, including the whole timestamp, into the caller's existing
	/// ManBufferInfo and its BFTimeManaged.
	/// </summary>
	private protected static unsafe void CopyBufferInfo(BFBufferInfo* Info, ManBufferInfo BufInfo)
	{
		BufInfo.m_BufferNumber = Info->BufferNumber;
		BufInfo.m_FrameCount = Info->FrameCount;
		BufInfo.m_TimeStamp.m_uSec = Info->uSec;
		BufInfo.m_TimeStamp.m_Sec = Info->Sec;
		BufInfo.m_TimeStamp.m_Min = Info->Min;
		BufInfo.m_TimeStamp.m_Hour = Info->Hour;
		BufInfo.m_TimeStamp.m_HighResCount = Info->HighResCount;
		BufInfo.m_TimeStamp.m_TotalSec = Info->TotalSec;
	}
	
	// Constants
	protected const uint WaitTimedOut = 65540;
}
