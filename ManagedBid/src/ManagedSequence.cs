/*
 * Sequence side of the wrapper, mirroring the circular Setup and Cleanup pattern without an error
 * mode. Besides per-frame waits, it can wait for the whole sequence, read or clear a buffer's
 * stored record, and limit capture to a run of buffers through SequenceSettings. As with frame
 * waits, WaitForSequenceDone returns the timeout code and throws for any other nonzero error.
 */
using System;
using System.Collections.Generic;

public partial class ManagedSequence
{
	// Methods
	public override unsafe void Setup(List<IntPtr> BufPtrList, uint NumberOfBuffers, uint Options)
	{
		fixed (IntPtr* pointers = BufPtrList.ToArray())
		{
			Setup((byte**)pointers, NumberOfBuffers, Options);
		}
	}
	
	public override unsafe void Setup(byte** MemPtrArray, uint NumberOfBuffers, uint Options)
	{
		// m_NumBuffers changes only if native setup succeeded, because ThrowError leaves the
		// method first on failure.
		ThrowError(NativeMethods.SequenceSetup(m_pUnmanagedSeqClass, MemPtrArray, NumberOfBuffers, Options, 0));
		m_NumBuffers = NumberOfBuffers;
	}
	
	public override unsafe void Setup(uint NumberOfBuffers, uint Options, uint Alignment)
	{
		ThrowError(NativeMethods.SequenceSetup(m_pUnmanagedSeqClass, null, NumberOfBuffers, Options, Alignment));
		m_NumBuffers = NumberOfBuffers;
	}
	
	public override void Setup(uint NumberOfBuffers, uint Options)
	{
		Setup(NumberOfBuffers, Options, 0);
	}
	
	public override unsafe void Cleanup()
	{
		ThrowError(NativeMethods.BufferCleanup((BufferInterface*)m_pUnmanagedSeqClass));
		m_NumBuffers = 0;
	}
	
	public override unsafe uint WaitForFrameDone(uint Timeout, ManBufferInfo BufInfo)
	{
		return WaitForFrame((BufferInterface*)m_pUnmanagedSeqClass, Timeout, BufInfo);
	}
	
	public override unsafe uint WaitForSequenceDone(uint Timeout)
	{
		uint error = NativeMethods.SequenceWaitForSequenceDone(m_pUnmanagedSeqClass, Timeout);
		// Same pattern as WaitForFrame: a timeout is returned for the caller to check, while other
		// errors throw.
		if (error != WaitTimedOut)
		{
			ThrowError(error);
		}
		return error;
	}
	
	public override unsafe void GetBufferInfo(uint BufferNumber, ManBufferInfo BufInfo)
	{
		BFBufferInfo info;
		ThrowError(NativeMethods.SequenceGetBufferInfo(m_pUnmanagedSeqClass, BufferNumber, &info));
		// Copies only after the native call succeeded, so a bad buffer number leaves BufInfo
		// unchanged.
		CopyBufferInfo(&info, BufInfo);
	}
	
	public override unsafe void ClearBufferInfo()
	{
		ThrowError(NativeMethods.SequenceClearBufferInfo(m_pUnmanagedSeqClass));
	}
	
	public override unsafe void SequenceSettings(uint StartFrame, uint NumberOfFrames)
	{
		// The native side checks the range against the set-up buffers; with four buffers, start 3
		// for 2 frames is refused.
		ThrowError(NativeMethods.SequenceSettings(m_pUnmanagedSeqClass, StartFrame, NumberOfFrames));
	}
}
