/*
 * Wraps a native frame-grabber handle so callers can open a board, check that it is a CoaXPress
 * device, and read or write its 32-bit registers on the default link. Open stores the native
 * handle in m_boardPtr, and that field alone decides whether the object counts as open. Every
 * native call's return code goes through ThrowBFError, which gathers all pending error messages
 * into one exception. Open must succeed before BoardNumber, CXPReadReg or CXPWriteReg are used.
 * Close releases the handle so Open can be called again.
 */
using System;
using System.Runtime.InteropServices;

namespace CXPReg
{
    public class Device
    {
        public unsafe Device()
        {
            m_boardPtr = null;
        }

        public unsafe bool IsOpen
        {
            get
            {
                return m_boardPtr != null;
            }
        }

        /// <summary>
        /// Throws while closed, so a board number kept from an earlier session is not returned
        /// after Close.
        /// </summary>
        public uint BoardNumber
        {
            get
            {
                ThrowUnopenedError();
                return m_boardNumber;
            }
        }

        public bool IsBoardOpen()
        {
            return IsOpen;
        }

        public uint GetBoardNumber()
        {
            return BoardNumber;
        }

        /// <summary>
        /// Called first in Open, so that a second Open cannot overwrite a live handle without
        /// releasing it.
        /// </summary>
        private void ThrowOpenedError()
        {
            if (IsOpen)
            {
                throw new InvalidOperationException("The CXPReg.Device interface must be closed before it can be reopened.");
            }
        }

        private void ThrowUnopenedError()
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("The CLAllSerial interface has not been opened.");
            }
        }

        /// <summary>
        /// Returns quietly on BF_OK; otherwise it always throws, after draining every error the
        /// native layer still reports for this board.
        /// </summary>
        private unsafe void ThrowBFError(ErrorCodes err)
        {
            if (err == ErrorCodes.BF_OK)
            {
                return;
            }

            // BFErrorGetMes() will give multiple lines of error information,
            // which normally just shows up as one line in a message box; put
            // a newline beween multiple lines of error info for clarity's sake
            string message = "";
            // The buffer's length is passed as the capacity, so the native call is told it may
            // write at most 1024 characters.
            char[] errorMessageBuf = new char[1024];
            uint count = 0;
            do
            {
                unsafe
                {
                    fixed (char* errorMessage = errorMessageBuf)
                    {
                        BFErrorGetMes(m_boardPtr, (uint)err, errorMessage, (uint)errorMessageBuf.Length);
                    }
                }

                // The post-increment numbers only the second and later messages; with two errors
                // the result is "first\n(2) second".
                if (count++ > 0)
                {
                    message += "\n" + "(" + count + ") ";
                }
                // Stops at the first terminator, or uses the whole buffer if the native call wrote
                // none.
                int length = Array.IndexOf(errorMessageBuf, '\0');
                message += new string(errorMessageBuf, 0, length < 0 ? errorMessageBuf.Length : length);

                // Fetches the next pending error and clears it, so the loop ends once the native
                // side reports BF_OK.
                err = (ErrorCodes)BFErrorCheck(m_boardPtr);
                BFErrorClearLast(m_boardPtr);
            } while (err != ErrorCodes.BF_OK);

            throw new ApplicationException(message);
        }

        /// <summary>
        /// Open combines all four flags into its options argument.
        /// </summary>
        [Flags]
        public enum BiBrdOpenExOptions : uint
        {
            BFSysNoIntThread = 0x00000004,
            BFSysNoCameraOpen = 0x00000008,
            BFSysSecondProcessOpen = 0x000000E0, // Used to open the runtime in the second process of an application
            BFSysAllowTwoOpens = 0x00000100
        }

        /// <summary>
        /// Set only after the CoaXPress check in Open passes.
        /// </summary>
        private UInt32 m_boardNumber;

        [DllImport("bfd.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe UInt32 BFErrorCheck(
            void* Board);

        [DllImport("bfd.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe UInt32 BFErrorClearLast(
            void* Board);

        [DllImport("bfd.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe UInt32 BFErrorGetMes(
            /* [input] */ void* Board,
            /* [input] */ UInt32 ErrorRC,
             /* [output] */char* Message,
             /* [input] */ UInt32 MessageBufSize);

        [DllImport("bid.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe UInt32 BiBrdOpenEx(
            /* [input] */ UInt32 BrdType,
            /* [input] */ UInt32 BrdNumber,
            /* [output] */ void** pBrdHandle,
            /* [input] */ UInt32 Options /* BiBrdOpenExOptions */);

        [DllImport("bfd.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe bool BFIsCXP(
            /* [input] */ void* pBrdHandle
            );

        [DllImport("bid.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe UInt32 BiBrdClose(
            /* [in] */ void* pBrdHandle);


        /// <summary>
        /// Only BF_OK is named; any other native return code is cast in and treated as an error.
        /// </summary>
        [Flags]
        public enum ErrorCodes : uint
        {
            BF_OK = 0x00000000,

        }

        [Flags]
        public enum LinkCodes : uint
        {
            DefaultLink = 0xff,
        }

        /// <summary>
        /// Null means closed; IsOpen reads only this field.
        /// </summary>
        private unsafe void* m_boardPtr = null;
        public unsafe void Open(uint boardNumber)
        {
            ThrowOpenedError();

            uint options = (uint)(BiBrdOpenExOptions.BFSysNoIntThread | BiBrdOpenExOptions.BFSysNoCameraOpen | BiBrdOpenExOptions.BFSysSecondProcessOpen | BiBrdOpenExOptions.BFSysAllowTwoOpens);
            // Pins this object so the field's address stays valid while the native call writes the
            // new handle into it.
            fixed (void** brdHandle = &m_boardPtr)
            {
                ThrowBFError((ErrorCodes)BiBrdOpenEx(0xffffffff, boardNumber, brdHandle, options));
            }

            // A board that opens but is not CoaXPress is closed again before throwing, so the
            // object is left closed and m_boardNumber is unchanged.
            if (!BFIsCXP(m_boardPtr))
            {
                Close();
                throw new ApplicationException("The frame grabber at board number " + boardNumber + " is not a CoaXPress device.");
            }

            m_boardNumber = boardNumber;
        }

        /// <summary>
        /// Calling it while already closed does nothing but clear the field.
        /// </summary>
        public unsafe void Close()
        {
            if (IsOpen)
            {
                ThrowBFError((ErrorCodes)BiBrdClose(m_boardPtr));
            }
            // Not reached if BiBrdClose reports an error, because the exception leaves the handle
            // set and IsOpen stays true.
            m_boardPtr = null;
        }

        [DllImport("bfd.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe UInt32 BFCXPReadReg(
            /* [input] */ void* Board,
            /* [input] */ UInt32 Link,
            /* [input] */ UInt32 Address,
            /* [output] */ UInt32* pValue);

        /// <summary>
        /// Reads one 32-bit register on the default link; the native call writes the result through
        /// a pointer to a local variable.
        /// </summary>
        public unsafe UInt32 CXPReadReg(UInt32 address)
        {
            ThrowUnopenedError();
            UInt32 value;
            ThrowBFError((ErrorCodes)BFCXPReadReg(m_boardPtr, (UInt32)LinkCodes.DefaultLink, address, &value));
            return value;
        }

        [DllImport("bfd.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe UInt32 BFCXPWriteReg(
            /* [input] */ void* Board,
            /* [input] */ UInt32 Link,
            /* [input] */ UInt32 Address,
            /* [input] */ UInt32 Value);

        /// <summary>
        /// Writes one 32-bit value to the given register address on the default link and throws if
        /// the native call reports an error.
        /// </summary>
        public unsafe void CXPWriteReg(UInt32 address, UInt32 value)
        {
            ThrowUnopenedError();
            ThrowBFError((ErrorCodes)BFCXPWriteReg(m_boardPtr, (UInt32)LinkCodes.DefaultLink, address, value));
        }

        [DllImport("bfd.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe UInt32 BFCXPReadData(
        /* [input] */ void* Board,
        /* [input] */ UInt32 Link,
        /* [input] */ UInt32 Address,
        /* [input] */ UInt32 ReadSizeRequested,
        /* [out] */ UInt32* pReadSizeActual,
        /* [out] */ void* pBuffer,
        /* [input] */ UInt32 BufferSize);

        [DllImport("bfd.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe UInt32 BFCXPWriteData(
        /* [input] */ void* Board,
        /* [input] */ UInt32 Link,
        /* [input] */ UInt32 Address,
        /* [input] */ void* pBuffer,
        /* [input] */ UInt32 NumBytesToWrite);
    }
}
