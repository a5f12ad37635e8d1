/*
 * Circular-buffer side of the wrapper. Every Setup overload ends in CircularSetup, which receives
 * m_ErrorMode, so the error mode has to be set before Setup to take effect. m_NumBuffers is
 * updated only after native setup succeeds, and Cleanup resets it to 0.
 */
using System;
using System.Collections.Generic;

public partial class ManagedCircular
{
	// Methods
	public override unsafe void Setup(List<IntPtr> BufPtrList, uint NumberOfBuffers, uint Options)
	{
		// fixed pins only the temporary pointer array for the call; the buffers those pointers
		// address must stay in place on their own, as the tests arrange by pinning.
		fixed (IntPtr* pointers = BufPtrList.ToArray())
		{
			Setup((byte**)pointers, NumberOfBuffers, Options);
		}
	}
	
	public override unsafe void Setup(byte** MemPtrArray, uint NumberOfBuffers, uint Options)
	{
		ThrowError(NativeMethods.CircularSetup(m_pUnmanagedCirClass, MemPtrArray, NumberOfBuffers, Options, 0, m_ErrorMode));
		m_NumBuffers = NumberOfBuffers;
	}
	
	public override unsafe void Setup(uint NumberOfBuffers, uint Options, uint Alignment)
	{
		// A null pointer array asks the native side to allocate the buffers itself, using the
		// given alignment.
		ThrowError(NativeMethods.CircularSetup(m_pUnmanagedCirClass, null, NumberOfBuffers, Options, Alignment, m_ErrorMode));
		m_NumBuffers = NumberOfBuffers;
	}
	
	public override void Setup(uint NumberOfBuffers, uint Options)
	{
		Setup(NumberOfBuffers, Options, 0);
	}
	
	public override unsafe void Cleanup()
	{
		ThrowError(NativeMethods.BufferCleanup((BufferInterface*)m_pUnmanagedCirClass));
		m_NumBuffers = 0;
	}
	
	public override unsafe uint WaitForFrameDone(uint Timeout, ManBufferInfo BufInfo)
	{
		return WaitForFrame((BufferInterface*)m_pUnmanagedCirClass, Timeout, BufInfo);
	}
	
	// Status: 0 available, 2 held
	public override unsafe uint SetBufferStatus(uint BufferNumber, uint Status)
	{
		ThrowError(NativeMethods.CircularSetBufferStatus(m_pUnmanagedCirClass, BufferNumber, Status));
		// Always 0, because any failure has already been thrown.
		return 0;
	}
	
	// Status bits: 1 queued (done, not yet waited for), 2 held
	public override unsafe uint GetBufferStatus(uint BufferNumber)
	{
		uint status;
		ThrowError(NativeMethods.CircularGetBufferStatus(m_pUnmanagedCirClass, BufferNumber, &status));
		return status;
	}
}
