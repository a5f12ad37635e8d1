/*
 * Declares the P/Invoke entry points and the opaque native struct shapes the managed wrappers call
 * through. Unmanaged memory comes from Marshal.AllocHGlobal and goes back through
 * Marshal.FreeHGlobal, so a block from AllocateMemory must be released with FreeMemory.
 * Board-level imports take a void*** board handle. Buffer-interface imports take a pointer to the
 * native sequence, circular or shared buffer object, and the two Construct functions build those
 * objects inside memory the caller supplies. Every import uses the Cdecl calling convention. The
 * uint results are either error numbers, which the wrappers pass to ThrowError, or plain values
 * such as counts, flags and register contents.
 */
using System;
using System.Runtime.InteropServices;

// The native side: memory in C# with Marshal, everything else imported
// from the SDK (bid.dll, bfd.dll, cid.dll) and its buffer interface (bufferinterface.dll).
internal static class NativeMethods
{
	public static unsafe void* AllocateMemory(int Size)
	{
		// AllocHGlobal throws OutOfMemoryException instead of returning null, and the block is not
		// zeroed.
		return Marshal.AllocHGlobal(Size).ToPointer();
	}

	public static unsafe void FreeMemory(void* Memory)
	{
		// Freeing the same block twice is undefined, which is why ReleaseUnmanagedResources nulls
		// its pointer afterwards.
		Marshal.FreeHGlobal(new IntPtr(Memory));
	}

	/// <summary>
	/// Returns the register's value, not an error number; BoardTest reads back 7 after poking 7.
	/// </summary>
	[DllImport("bfd.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BFRegPeek(void*** Board, uint RegId);

	[DllImport("bfd.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BFRegPoke(void*** Board, uint RegId, uint Value);

	/// <summary>
	/// Returns a C int rather than a marshalled bool.
	/// </summary>
	[DllImport("bfd.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe int BFIsKbnCXP(void*** Board);

	[DllImport("bfd.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BFCXPWriteReg(void*** Board, uint Link, uint Address, uint Value);

	/// <summary>
	/// Unlike the other board calls, this takes the handle as void* rather than void***.
	/// </summary>
	[DllImport("bid.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BiErrorShow(void* Board, uint Error);

	/// <summary>
	/// AssertedHigh is a C int, so a managed bool has to be passed as 0 or 1.
	/// </summary>
	[DllImport("cid.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint CiConExposureControlSet(void*** Board, double ExposurePeriod, double LineFramePeriod, uint TriggerMode, int AssertedHigh, uint OutputSignal);

	[DllImport("cid.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint CiAqFrameSize(void*** Board, uint XSize, uint YSize, int Flags);

	/// <summary>
	/// Builds the object in the caller's block, which needs at least sizeof(SequenceInterface), 768
	/// bytes.
	/// </summary>
	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe SequenceInterface* ConstructSequence(SequenceInterface* Memory);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe CircularInterface* ConstructCircular(CircularInterface* Memory);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe void ResetSequenceHandle(SequenceInterface* Sequence);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe void ResetCircularHandle(CircularInterface* Circular);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferOpen(BufferInterface* Buffer, uint BoardNumber);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint ReleaseBuffer(BufferInterface* Buffer);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint ResetBuffer(BufferInterface* Buffer);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint SequenceSetup(SequenceInterface* Sequence, byte** MemPtrArray, uint NumberOfBuffers, uint Options, uint Alignment);

	/// <summary>
	/// The only setup that takes an error mode; a null MemPtrArray lets the native side allocate
	/// the buffers.
	/// </summary>
	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint CircularSetup(CircularInterface* Circular, byte** MemPtrArray, uint NumberOfBuffers, uint Options, uint Alignment, uint ErrorMode);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferCleanup(BufferInterface* Buffer);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferAcqCommand(BufferInterface* Buffer, uint Command);

	/// <summary>
	/// Writes the frame record into the caller's BFBufferInfo, so that struct's layout must match
	/// the native one.
	/// </summary>
	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferWaitForFrameDone(BufferInterface* Buffer, uint Timeout, BFBufferInfo* BufInfo);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint SequenceWaitForSequenceDone(SequenceInterface* Sequence, uint Timeout);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint SequenceSettings(SequenceInterface* Sequence, uint StartFrame, uint NumberOfFrames);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint SequenceGetBufferInfo(SequenceInterface* Sequence, uint BufferNumber, BFBufferInfo* BufInfo);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint SequenceClearBufferInfo(SequenceInterface* Sequence);

	/// <summary>
	/// These getters return their value directly rather than an error number.
	/// </summary>
	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint SequenceGetCurrentFrameAcquired(SequenceInterface* Sequence);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint SequenceWaitForError(SequenceInterface* Sequence);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint SequenceGetError(SequenceInterface* Sequence);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint CircularWaitForError(CircularInterface* Circular);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint CircularGetError(CircularInterface* Circular);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint CircularSetBufferStatus(CircularInterface* Circular, uint BufferNumber, uint Status);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint CircularGetBufferStatus(CircularInterface* Circular, uint BufferNumber, uint* Status);

	/// <summary>
	/// BrdInqVar selects the value; BoardTest reads width, height and bit depth with 1, 2 and 3.
	/// </summary>
	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferGetBoardInfo(BufferInterface* Buffer, uint BrdInqVar);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferGetNumberOfFramesAcquired(BufferInterface* Buffer);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferGetNumberOfFramesOverwritten(BufferInterface* Buffer);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferGetAcqStartFlag(BufferInterface* Buffer);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferGetAcqStopFlag(BufferInterface* Buffer);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferGetAcqAbortFlag(BufferInterface* Buffer);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferGetAcqPauseFlag(BufferInterface* Buffer);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferGetMajorVersion(BufferInterface* Buffer);

	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferGetMinorVersion(BufferInterface* Buffer);

	/// <summary>
	/// Counts frames done but not yet waited for; CircularTest sees 3 before draining and 0 after.
	/// </summary>
	[DllImport("bufferinterface.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe uint BufferGetQueueSize(BufferInterface* Buffer);
}

// The native objects, opaque to the managed side.
[StructLayout(LayoutKind.Sequential, Size = 768)]
public struct SequenceInterface
{
}

/// <summary>
/// Size = 768 makes sizeof report 768 bytes even though the struct declares no fields.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 768)]
public struct CircularInterface
{
}

/// <summary>
/// The wrappers cast sequence and circular pointers to BufferInterface* for the shared calls, and
/// all three structs declare the same 768-byte size.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 768)]
public struct BufferInterface
{
}

public struct NativeRegisterLookup
{
}

// A buffer's record as the buffer interface writes it.
[StructLayout(LayoutKind.Sequential)]
internal struct BFBufferInfo
{
	// Fields
	internal uint BufferNumber;
	internal uint FrameCount;
	internal uint uSec;
	internal uint Sec;
	internal uint Min;
	internal uint Hour;
	/// <summary>
	/// Six uints fill offsets 0 to 23, so HighResCount starts at 24 with no padding, TotalSec at
	/// 32, and the struct is 40 bytes.
	/// </summary>
	internal ulong HighResCount;
	/// <summary>
	/// Whole seconds as a double; AcquisitionTest relies on it increasing from frame to frame.
	/// </summary>
	internal double TotalSec;
}
