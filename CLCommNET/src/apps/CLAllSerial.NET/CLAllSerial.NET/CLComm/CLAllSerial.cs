/*
 * Wraps native camera serial-port libraries so managed callers can open a port, set the baud rate
 * and framing, write and read raw bytes or ASCII strings, and get native status codes as
 * exceptions. An instance holds two native handles: a general serial handle that the port
 * operations check for, and an optional BF extension handle that enables the BF-only methods.
 * SerialInit or BFSerialInit must run first, and neither may run again until SerialClose clears
 * both handles; the finalizer also calls SerialClose. Native results pass through ThrowCLError or
 * ThrowBFCLError, except in the byte[] read and write overloads, which return timeout or cancel
 * codes instead of throwing them.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CLComm
{

    /// <summary>
    /// A utility class for sending and receiving data using the serial port on
    /// any camera, regardless of the communication interface.
    /// </summary>
    public class CLAllSerial
    {
        #region Enumerations

        /// <summary>
        /// Values start at 1, so CL_DLL_VERSION_1_0 is 2 and CL_DLL_VERSION_1_1 is 3; GetPortInfo
        /// reports the version as a raw uint that can be compared against these.
        /// </summary>
        public enum Versions
        {
            CL_DLL_VERSION_NO_VERSION = 1,
            CL_DLL_VERSION_1_0,
            CL_DLL_VERSION_1_1
        }

        /// <remarks>
        /// Parity is used to detect transmission errors.
        /// </remarks>
        public enum Parity
        {
            /// <summary>
            /// BFSerialSettings casts the member to uint, so ParityEven sends 0, ParityOdd 1 and
            /// ParityNone 2.
            /// </summary>
            ParityEven = 0,
            ParityOdd,
            ParityNone,
        }

        /// <summary>
        /// The members have no explicit values, so they are 0, 1 and 2, and BFSerialSettings sends
        /// that ordinal, not a bit count; StopBits_15 reaches the native call as 1.
        /// </summary>
        public enum StopBits
        {
            /// <summary>
            /// Indicates one bit.
            /// </summary>
            StopBits_1,  
            /// <summary>
            /// Indicates one and one half bits.
            /// </summary>
            StopBits_15,
            /// <summary>
            /// Indicates two bits.
            /// </summary>
            StopBits_2,
        }

        /// <summary>
        /// Specifies the number of data bits per byte.
        /// </summary>
        public enum DataBits
        {
            /// <summary>
            /// Indicates a length of five data bits per byte.
            /// </summary>
            DataBits_5,
            /// <summary>
            /// Indicates a length of six data bits per byte.
            /// </summary>
            DataBits_6,
            /// <summary>
            /// Indicates a length of seven data bits per byte.
            /// </summary>
            DataBits_7,
            /// <summary>
            /// Indicates a length of eight data bits per byte.
            /// </summary>
            DataBits_8
        }

        /// <summary>
        /// BFSerialInit ORs these flags together. BFSysSecondProcessOpen (0x00E0) covers three bits
        /// rather than one, so a single-bit test cannot detect it.
        /// </summary>
        [FlagsAttribute]
        public enum BiBrdOpenExOptions : uint
        {
            // No interrupt thread will be created.
            BFSysNoIntThread     = 0x0004,
            // The camera initialization will be skipped.
            BFSysNoCameraOpen    = 0x0008, 
            // Open up this process for access by BC32 & otherprocesses.
            BFSysSecondProcessOpen = 0x00E0, 
            // Allow this process to access the board even if
            // another process has called BFNetInitExT to open the board.  This
            // option should only be used when you really know what you are doing,
            // as not being careful with this option may cause one or more processes
            // to attempt to access the board at the same time, which is not supported
            BFSysAllowTwoOpens   = 0x0100, // 256  
            // Open the board, and execute the PoCLUpOnly command.
            BFSysPoCLUpOnly      = 0x0400 // 1024 
        }

        /// <summary>
        /// Each rate is one bit, so a set of rates fits in one value. GetSupportedBaudRates returns
        /// such a mask: 1 | 2 | 16 = 19 means 9600, 19200 and 115200. SetBaudRate and
        /// BFSerialSettings pass a single member.
        /// </summary>
        [FlagsAttribute]
        public enum BaudRates
        {
            CL_BAUDRATE_9600 = 1,
            CL_BAUDRATE_19200 = 2,
            CL_BAUDRATE_38400 = 4,
            CL_BAUDRATE_57600 = 8,
            CL_BAUDRATE_115200 = 16,
            CL_BAUDRATE_230400 = 32,
            CL_BAUDRATE_460800 = 64,
            CL_BAUDRATE_921600 = 128,
        }
        #endregion

        #region Exceptions

        /// <summary>
        /// Clallserial Error Codes
        /// </summary>
        public enum ErrorCodes
        {
            /// <summary>
            /// Any nonzero result from the general library is cast to this enum, even when it
            /// matches no listed member. ThrowCLError turns CL_ERR_TIMEOUT into TimeoutException
            /// and every other nonzero value into ApplicationException.
            /// </summary>
            CL_ERR_NO_ERR = 0,
            CL_ERR_TIMEOUT = -10004
        }

        /// <summary>
        /// BFCL* Error Codes
        /// </summary>
        public enum BFCLErrorCodes
        {
            /// <summary>
            /// Status codes from the bfs and bid imports. ThrowBFCLError gives each listed value
            /// its own message, and gives an unlisted value a generic message that includes its
            /// number.
            /// </summary>
            BF_OK = 0,
            BFCL_ERROR_SERNOTFOUND = -1000,
            BFCL_ERROR_BRDNOTFOUND = -1001,
            BFCL_ERROR_BRDOPEN = -1002,
            BFCL_ERROR_THRE = -1003,
            BFCL_ERROR_TEMT = -1004,
            BFCL_ERROR_FIFO_EN = -1005,
            BFCL_ERROR_RCVRFIFO = -1006,
            BFCL_ERROR_BAUDRATE = -1008,
            BFCL_ERROR_DATABITS = -1009,
            BFCL_ERROR_PARITY = -1010,
            BFCL_ERROR_15STOP5DATA = -1011,
            BFCL_ERROR_2STOP5DATA = -1012,
            BFCL_ERROR_STOPBITS = -1013,
            BFCL_ERROR_NOSIGNAL = -1014,
            BFCL_ERROR_NOSTRUC = -1016,
            BFCL_ERROR_NULLPTR = -1017,
            BFCL_ERROR_BYTES_AVAIL = -1018,
            BFCL_ERROR_FLUSH_PORT = -1019,
            BFCL_ERROR_DATA_IN = -1020,

            /// <summary>
            /// BFCL Warning that BFSerialRead() was signaled (canceled) before
            /// all of the data was processed (the timeout might not have expired yet).
            /// Due to the warning code being a different type, it is put in the SDK's warning
            /// range (-1015).
            /// </summary>
            BFCL_WARN_SIG_CANCEL = -1015,
        }

        #endregion

        #region Private members

        /// <summary>
        /// The clallserial imports use StdCall while the bfs and bid imports use Cdecl, and each
        /// must match its native export. Handles come back through void** out parameters and are
        /// kept as raw pointers.
        /// </summary>
        [DllImport("clallserial.dll", EntryPoint = "clSerialInit",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int clSerialInit(UInt32 index, void** handle);

        /// <summary>
        /// Looks up the BF extension handle for the same index given to clSerialInit. SerialInit
        /// treats BFCL_ERROR_SERNOTFOUND from this call as a port without extensions, not as a
        /// failure.
        /// </summary>
        [DllImport("bfs.dll", EntryPoint = "clBFGetSerialRef",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private unsafe static extern int clBFGetSerialRef(UInt32 index, void** clHandle);

        /// <summary>
        /// Opens a board by type and number. BFSerialInit keeps this handle only long enough to
        /// derive the two serial handles, then closes it with BiBrdClose.
        /// </summary>
        [DllImport("bid.dll", EntryPoint = "BiBrdOpenEx",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private unsafe static extern int BiBrdOpenEx(UInt32 BrdType, UInt32 BrdNumber,
                                         void** pBrdHandle, UInt32 Options);

        [DllImport("bid.dll", EntryPoint = "BiBrdClose",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private unsafe static extern int BiBrdClose(void* pBrdHandle);

        /// <summary>
        /// Writes a general serial handle for the open board through serialRefPtr. BFSerialInit
        /// points this directly at the m_SerialRefPtr field.
        /// </summary>
        [DllImport("bfs.dll", EntryPoint = "clBFSerialInitFromBoardHandle",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private unsafe static extern int clBFSerialInitFromBoardHandle(
                            void* hBoard, void** serialRefPtr);

        /// <summary>
        /// Writes the BF extension handle for the open board through serialRefPtr. BFSerialInit
        /// points this directly at m_BFSerialRefPtr.
        /// </summary>
        [DllImport("bfs.dll", EntryPoint = "clBFGetSerialRefFromBoardHandle",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private unsafe static extern int clBFGetSerialRefFromBoardHandle(
                            void* hBoard, void** serialRefPtr);

        /// <summary>
        /// bufferSize is in/out. The caller passes the number of bytes to send, and the count the
        /// native side writes back is what the byte[] overload returns through BufferSize.
        /// </summary>
        [DllImport("clallserial.dll", EntryPoint = "clSerialWrite",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]

        private unsafe static extern int clSerialWrite(void* serialRef, byte* buffer,
                                uint* bufferSize, UInt32 serialTimeout);

        /// <summary>
        /// Same in/out size contract as clSerialWrite: the buffer capacity on entry, and the count
        /// of bytes placed in the buffer on return.
        /// </summary>
        [DllImport("clallserial.dll", EntryPoint = "clSerialRead",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]

        private unsafe static extern int clSerialRead(void* serialRef, byte* buffer,
                                uint* bufferSize, UInt32 serialTimeout);

        /// <summary>
        /// Releases the general handle. SerialClose calls it only when that handle is non-null.
        /// </summary>
        [DllImport("clallserial.dll", EntryPoint = "clSerialClose",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]

        private unsafe static extern void clSerialClose(void* serialRefPtr);

        [DllImport("clallserial.dll", EntryPoint = "clFlushPort",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]

        private unsafe static extern int clFlushPort(void* serialRef);

        [DllImport("clallserial.dll", EntryPoint = "clGetNumBytesAvail",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]

        private unsafe static extern int clGetNumBytesAvail(void* serialRef, UInt32* numBytes);

        /// <summary>
        /// ErrorTextSize is in/out: the capacity on entry and the length of the returned text on
        /// exit. GetErrorText uses that length to bound its copy.
        /// </summary>
        [DllImport("clallserial.dll", EntryPoint = "clGetErrorText",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]

        private unsafe static extern int clGetErrorText(byte* ManuName, int ErrorCode,
                                         byte* ErrorText, int* ErrorTextSize);

        [DllImport("clallserial.dll", EntryPoint = "clGetNumPorts",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]

        private unsafe static extern int clGetNumPorts(UInt32* Ports);

        /// <summary>
        /// Both size arguments are in/out, as in clGetErrorText. No open handle is needed, so ports
        /// can be listed before SerialInit.
        /// </summary>
        [DllImport("clallserial.dll", EntryPoint = "clGetPortInfo",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]

        private unsafe static extern int clGetPortInfo(UInt32 serialIndex, byte* manufacturerName,
                                        UInt32* nameBytes, byte* portID, UInt32* IDBytes, UInt32* version);

        /// <summary>
        /// Fills a bit mask built from BaudRates flags.
        /// </summary>
        [DllImport("clallserial.dll", EntryPoint = "clGetSupportedBaudRates",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]

        private unsafe static extern int clGetSupportedBaudRates(void* serialRef, UInt32* baudRates);

        [DllImport("clallserial.dll", EntryPoint = "clSetBaudRate",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]

        private unsafe static extern int clSetBaudRate(void* serialRef, UInt32 baudRate);

        [DllImport("bfs.dll", EntryPoint = "clBFSerialSettings",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]

        private unsafe static extern int clBFSerialSettings(void* handle, UInt32 baudRate,
                                         UInt32 dataBits, UInt32 parity, UInt32 stopBits);

        /// <summary>
        /// Unlike clSerialRead, this takes no timeout argument. clBFSerialCancelRead can end it
        /// early, in which case it reports BFCL_WARN_SIG_CANCEL; the byte count comes back through
        /// bufferSize.
        /// </summary>
        [DllImport("bfs.dll", EntryPoint = "clBFSerialRead",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]

        private unsafe static extern int clBFSerialRead(void* serBFRef, byte* buffer,
                                         UInt32* bufferSize);

        [DllImport("bfs.dll", EntryPoint = "clBFSerialCancelRead",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]

        private unsafe static extern int clBFSerialCancelRead(void* serBFRef);


        [DllImport("bfs.dll", EntryPoint = "clBFGetBaudRate",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private unsafe static extern int clBFGetBaudRate(void* serBFRef, UInt32* baudrate);

        /// <summary>
        /// Reports the library's major and minor version and takes no port handle.
        /// </summary>
        [DllImport("bfs.dll", EntryPoint = "BFSVersion",
              SetLastError = true,
              CharSet = CharSet.Auto,
              CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private unsafe static extern int BFSVersion(UInt32* pMajorVersion, UInt32*pMinorVersion);

        /// <summary>
        /// Index passed to SerialInit. It is assigned only after both handle lookups there have
        /// succeeded.
        /// </summary>
        private UInt32 m_index;
        /// <summary>
        /// Non-null means a general serial port is open. Initialized and every guard test this
        /// field, and SerialClose releases it.
        /// </summary>
        private unsafe void* m_SerialRefPtr = null;
        /// <summary>
        /// Set only together with m_SerialRefPtr and never passed to a close call; SerialClose just
        /// clears it. Non-null enables the BF-only methods.
        /// </summary>
        private unsafe void* m_BFSerialRefPtr = null;
        


        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Creates a closed instance. SerialInit or BFSerialInit must follow before any port
        /// operation.
        /// </summary>
        public unsafe CLAllSerial()
        {
            // initialize pointers to null
            m_SerialRefPtr = null;
            m_BFSerialRefPtr = null;
           
        }

        /// <summary>
        /// Runs at garbage collection, so a general handle that was never closed with SerialClose
        /// is still released. SerialClose checks for null first, so running it after an explicit
        /// close does nothing more.
        /// </summary>
        ~CLAllSerial()
        {
            SerialClose();
        }

        #endregion
                       
        #region Public methods (attributes)

        /// <summary>
        /// True once SerialInit or BFSerialInit has stored a general handle, and false again after
        /// SerialClose.
        /// </summary>
        public unsafe bool Initialized
        {
            get { return (m_SerialRefPtr != (void*)0); }
        }

        /// <summary>
        /// True only when the BF extension handle was obtained. A port opened by SerialInit on a
        /// device without extensions is Initialized but reports false here.
        /// </summary>
        public unsafe bool PortIsBF
        {
            get { return (m_BFSerialRefPtr != (void*)0); }

        }

        /// <summary>
        /// Throws ApplicationException when closed, unlike the guard methods, which throw
        /// InvalidOperationException.
        /// </summary>
        public UInt32 PortIndex
        {
            get
            {
                if (!Initialized)
                {
                    throw new ApplicationException("The serial interface is uninitialized.");
                }
                return m_index;
            }
        }

        #endregion

        #region Private methods (utilities)

        /// <summary>
        /// Called first in both init methods, so a handle that is still open is never overwritten
        /// without clSerialClose.
        /// </summary>
        private void ThrowInitializedError()
        {
            if (Initialized)
            {
                throw new System.InvalidOperationException("The CLAllSerial interface must be closed "+
                                                    "before it can be reinitialized.");
            }
        }
        /// <summary>
        /// Guard run first by the instance port operations. It throws InvalidOperationException
        /// when no general handle is held.
        /// </summary>
        private void ThrowUninitializedError()
        {
            if (!Initialized)
            {
                throw new System.InvalidOperationException("The CLAllSerial interface is uninitialized.");
            }
        }

        /// <summary>
        /// Checks the general handle first, so a closed instance gets InvalidOperationException and
        /// an open port without the BF extension gets NotSupportedException.
        /// </summary>
        private void ThrowBFUninitializedError()
        {
            ThrowUninitializedError();

            if (!PortIsBF)
            {
                throw new NotSupportedException(
                    "The CLAllSerial interface is uninitialized.");
            }
        }
             

        /// <summary>
        /// CL_ERR_NO_ERR returns silently. For any other code the text is fetched before throwing,
        /// so if GetErrorText cannot describe the code, that method's ApplicationException surfaces
        /// instead.
        /// </summary>
        private static void ThrowCLError(ErrorCodes err)
        {
            if(ErrorCodes.CL_ERR_NO_ERR == err)
            {
                return;
            }
            
            string errText = GetErrorText(err);
            if (ErrorCodes.CL_ERR_TIMEOUT == err)
            {
                throw new TimeoutException(errText);
            }
            throw new ApplicationException(errText);
        }

        private static void ThrowBFCLError(BFCLErrorCodes err)
        {
            // Don't throw anything if there's no error; note that the "Warning" case will throw an exception
            if(BFCLErrorCodes.BF_OK == err)
            {
                return;
            }

            // Every nonzero code ends in an exception; no case returns normally.
            switch(err)
            {
                case BFCLErrorCodes.BFCL_ERROR_SERNOTFOUND:
                    throw new System.ApplicationException(
                        "BFCL Error: The serial device was not found.");
                case BFCLErrorCodes.BFCL_ERROR_BRDNOTFOUND:   
                    throw new System.ApplicationException(
                        "BFCL Error: There are no R2 boards installed.");
                case BFCLErrorCodes.BFCL_ERROR_BRDOPEN:        
                    throw new System.ApplicationException(
                        "BFCL Error: Error opening board.");
                case BFCLErrorCodes.BFCL_ERROR_THRE:          
                    throw new System.ApplicationException(
                        "BFCL Error: Transmitter Holding Register not empty (THRE).");
                case BFCLErrorCodes.BFCL_ERROR_TEMT:
                    throw new System.ApplicationException(
                        "BFCL Error: Transmitter not empty (TEMT).");
                case BFCLErrorCodes.BFCL_ERROR_FIFO_EN:    
                    throw new System.ApplicationException(
                        "BFCL Error: FIFO's are not enabled.");
                case BFCLErrorCodes.BFCL_ERROR_RCVRFIFO:
                    throw new System.ApplicationException(
                        "BFCL Error: Error in RCVR FIFO.");
                case BFCLErrorCodes.BFCL_ERROR_BAUDRATE:
                    throw new System.ApplicationException(
                        "BFCL Error: Invalid Buad Rate.");
                case BFCLErrorCodes.BFCL_ERROR_DATABITS:
                    throw new System.ApplicationException(
                        "BFCL Error: Invalid number of data bits.");
                case BFCLErrorCodes.BFCL_ERROR_PARITY:
                    throw new System.ApplicationException(
                        "BFCL Error: Invalid parity parameter.");
                case BFCLErrorCodes.BFCL_ERROR_15STOP5DATA:  
                    throw new System.ApplicationException(
                        "BFCL Error: To use 1.5 number of stop bits, 5 data bits must be used."); 
                case BFCLErrorCodes.BFCL_ERROR_2STOP5DATA:  
                    throw new System.ApplicationException(
                        "BFCL Error: Can't use 5 data bits with 2 stop bits.");    
                case BFCLErrorCodes.BFCL_ERROR_STOPBITS:  
                    throw new System.ApplicationException(
                        "BFCL Error: Invalid number of stop bits.");
                case BFCLErrorCodes.BFCL_ERROR_NOSIGNAL:
                    throw new System.ApplicationException(
                        "BFCL Error: Can't create signal.");
                case BFCLErrorCodes.BFCL_ERROR_NOSTRUC:  
                    throw new System.ApplicationException(
                        "BFCL Error: Can't create ref structure.");
                case BFCLErrorCodes.BFCL_ERROR_NULLPTR:
                    throw new System.ApplicationException(
                        "BFCL Error: BFNULL pointer.");
                case BFCLErrorCodes.BFCL_ERROR_BYTES_AVAIL:  
                    throw new System.ApplicationException(
                        "BFCL Error: Error getting the number of bytes available in the buffer.");
                case BFCLErrorCodes.BFCL_ERROR_FLUSH_PORT: 
                    throw new System.ApplicationException(
                        "BFCL Error: Error flushing the port.");
                case BFCLErrorCodes.BFCL_ERROR_DATA_IN: 
                    throw new System.ApplicationException(
                        "BFCL Error: The receive buffer could not be emptied.");
                // This is a warning, not an error, and it is thrown as OperationCanceledException
                // so callers can tell a cancelled read apart from a fault. The byte[] BFSerialRead
                // overload checks for this code first and never reaches this throw for it.
                case BFCLErrorCodes.BFCL_WARN_SIG_CANCEL:
                    throw new System.OperationCanceledException(
                        "BFCL Warning: BFSerialRead signal was cancelled.");                  
                // Formatting an enum value with no named member prints its number, so -1007 yields
                // "Unknown BFCL error code, -1007.".
                default:
                    throw new System.ApplicationException("Unknown BFCL error code, " + err + ".");                    
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Opens a port by index in the general library, then tries to attach the BF extension for
        /// the same index. On success m_SerialRefPtr and m_index are set, and m_BFSerialRefPtr
        /// holds either the extension handle or null.
        /// </summary>
        public unsafe void SerialInit(UInt32 SerialIndex)
        {
            ThrowInitializedError();

            // get the Serial reference pointer
            void* serialRefTemp;
            // A local receives the handle, so the field stays null if clSerialInit fails and
            // ThrowCLError throws before anything is stored.
            int err = clSerialInit(SerialIndex, &serialRefTemp);
            if (0 != err)
            {
                ThrowCLError((ErrorCodes)err);
            }
            m_SerialRefPtr = serialRefTemp;


            // get the serial BF reference pointer
            void* serBFRefTemp;

            err = clBFGetSerialRef(SerialIndex, &serBFRefTemp);
            // Only BFCL_ERROR_SERNOTFOUND (-1000) marks a port without extensions. The open port
            // is kept and PortIsBF will be false.
            if (BFCLErrorCodes.BFCL_ERROR_SERNOTFOUND == (BFCLErrorCodes)err)
            {
                // not a SelsaTro port: it is used without the BF extensions
                serBFRefTemp = null;
            }
            else if (0 != err)
            {
                // The general handle is already stored, so it is released before throwing.
                // Otherwise the instance would stay Initialized after a failed init and block the
                // next init call.
                SerialClose();
                ThrowBFCLError((BFCLErrorCodes)err);
            }

            m_BFSerialRefPtr = serBFRefTemp;

            // update index
            m_index = SerialIndex;
        }

        /// <summary>
        /// Opens a board directly instead of a port index and takes both serial handles from the
        /// board handle. The board handle is closed on every path after it opens, and on success
        /// PortIsBF is true.
        /// </summary>
        public unsafe void BFSerialInit(UInt32 BoardIndex)
        {
            ThrowInitializedError();

            // open the board
            void* boardHandlePtr;
            // The options combine to 0x0004 | 0x0008 | 0x00E0 | 0x0100 | 0x0400 = 0x05EC. A
            // nonzero result throws at once, since no handle has been opened yet.
            int err = BiBrdOpenEx(0xFFFFFFFF, BoardIndex, &boardHandlePtr,
                                          (uint)BiBrdOpenExOptions.BFSysNoIntThread
                                        | (uint)BiBrdOpenExOptions.BFSysNoCameraOpen
                                        | (uint)BiBrdOpenExOptions.BFSysSecondProcessOpen
                                        | (uint)BiBrdOpenExOptions.BFSysAllowTwoOpens
                                        | (uint)BiBrdOpenExOptions.BFSysPoCLUpOnly);
            if (0 != err)
            {
                throw new ApplicationException("Unable to open the SelsaTro board at "+
                    "index " + BoardIndex + ".");
            }
            
            // get the serialRef pointer
            fixed (void** serialRefPtrTemp = &m_SerialRefPtr)
            {
                // fixed takes the address of the field, pinning this object so the native call can
                // write the handle straight into m_SerialRefPtr.
                err = clBFSerialInitFromBoardHandle(boardHandlePtr, serialRefPtrTemp);
            }
            if(0 != err)
            {
                // The board handle is closed before throwing so it is not left open.
                BiBrdClose(boardHandlePtr);
                throw new ApplicationException(
                    "Failed to initialize a CLSerial port for the board "+
                        "handle at index " + BoardIndex + ".");
            }

            // get the serialBFRef pointer
            fixed (void** serBFRefPtrTemp = &m_BFSerialRefPtr)
            {
                // Same pinning pattern, writing the extension handle straight into
                // m_BFSerialRefPtr.
                err = clBFGetSerialRefFromBoardHandle(boardHandlePtr, serBFRefPtrTemp);
            }
            // A success code with a null handle is also rejected, because PortIsBF would then be
            // false and the BF-only methods unusable.
            if(0 != err || m_BFSerialRefPtr == (void*)0)
            {
                // SerialClose releases the general handle obtained above and clears both fields,
                // and only then is the board closed.
                SerialClose();
                BiBrdClose(boardHandlePtr);
                throw new ApplicationException("Failed to retrieve the SelsaTro CLSerial "+
                    "extension handle for the board handle at index " + BoardIndex + ".");
            }

            // close the board
            BiBrdClose(boardHandlePtr);
        }

        /// <summary>
        /// Sends Message as ASCII. A timeout throws TimeoutException and any other error throws
        /// ApplicationException; the count the native call writes back is discarded.
        /// </summary>
        public unsafe void SerialWrite(string Message, UInt32 SerialTimeout)
        {
            ThrowUninitializedError();

            // Counts chars, which equals the byte count for ASCII text; ASCII encoding sends
            // characters outside ASCII as '?'.
            uint bufferSize = (uint)Message.Length;
            // convert string to an unsigned byte array.
            // Note: Can't be "just" a char[] and passed as an object* to clSerialWrite(...)
            //  because marshalling is broken in "some" VS IDE releases.
            byte[] bufferCharTemp = System.Text.Encoding.ASCII.GetBytes(Message.ToCharArray());

            // Pins the byte array so its address stays valid for the duration of the native call.
            fixed (byte *bufferTemp = &bufferCharTemp[0])
            {
                ThrowCLError((ErrorCodes)clSerialWrite(
                    m_SerialRefPtr, bufferTemp, &bufferSize, SerialTimeout));
            }
        }

        /// <returns>
        /// ErrorCodes.CL_ERR_NO_ERR if there are no errors or timeouts, otherwise
        /// it returns ErrorCodes.CL_ERR_TIMEOUT if there is a timeout. If there are other errors, an
        /// exception is thrown.
        /// </returns>
        public unsafe ErrorCodes SerialWrite(byte[] Buffer,
                                        ref UInt32 BufferSize,
                                        UInt32 SerialTimeout)
        {
            // BufferSize, not Buffer.Length, sets how many bytes are offered to the native call.
            ThrowUninitializedError();

            ErrorCodes err;

            fixed (byte *bufferTemp = &Buffer[0])
            {
                UInt32 bufferSize = BufferSize;
                 err = (ErrorCodes)clSerialWrite(m_SerialRefPtr, bufferTemp, &bufferSize, SerialTimeout);
                // BufferSize is updated only on success. On CL_ERR_TIMEOUT it keeps the caller's
                // value and the code is returned, so a timeout is not an exception here; other
                // errors throw.
                if (ErrorCodes.CL_ERR_NO_ERR == err)
                {
                    BufferSize = bufferSize;
                }
                else if (ErrorCodes.CL_ERR_TIMEOUT != err)
                {
                    ThrowCLError(err);
                }
            }
            return err;
        }

        /// <summary>
        /// Reads up to NumBytesToRead bytes and returns them decoded as ASCII. A timeout throws
        /// TimeoutException, so no partial data is returned. If the native read reports 5 bytes in
        /// bufferSize for a 16-byte request, the result is a 5-character string.
        /// </summary>
        public unsafe string SerialRead(UInt32 NumBytesToRead, UInt32 SerialTimeout)
        {
            ThrowUninitializedError();

            UInt32 bufferSize = NumBytesToRead;
            byte[] bufferTemp = new byte[NumBytesToRead];

            fixed (byte *bufferPtr = &bufferTemp[0])
            {
                ThrowCLError((ErrorCodes)clSerialRead(
                    m_SerialRefPtr, bufferPtr, &bufferSize, SerialTimeout));
            }
            // Only the first bufferSize bytes are decoded; ASCII decoding turns bytes above 0x7F
            // into '?'.
            return System.Text.Encoding.ASCII.GetString(bufferTemp, 0, (int)bufferSize);
        }

        /// <returns>
        /// ErrorCodes.CL_ERR_NO_ERR if there are no errors or timeouts, otherwise
        /// ErrorCodes.CL_ERR_TIMEOUT if there is a timeout. If there are other errors, an
        /// exception is thrown.
        /// </returns>
        public unsafe ErrorCodes SerialRead(byte[] Buffer,
                                        ref UInt32 BufferSize,
                                        UInt32 SerialTimeout)
        {
            // For example, with BufferSize 64 on entry, a successful read of 10 bytes leaves
            // BufferSize at 10 with the data in Buffer[0] to Buffer[9]. On CL_ERR_TIMEOUT,
            // BufferSize stays 64 and the code is returned.
            ThrowUninitializedError();

            ErrorCodes err;

            fixed (byte *bufferArrPtr = &Buffer[0])
            {
                UInt32 bufferSize = BufferSize;
                err = (ErrorCodes)clSerialRead(
                    m_SerialRefPtr, bufferArrPtr, &bufferSize, SerialTimeout);
                if (ErrorCodes.CL_ERR_NO_ERR == err)
                {
                    BufferSize = bufferSize;
                }
                else if (ErrorCodes.CL_ERR_TIMEOUT != err)
                {
                    ThrowCLError(err);
                }
            }
            return err;
        }

        /// <summary>
        /// Can be called repeatedly or before any init. The native close runs only for a non-null
        /// handle, then both fields are cleared, so Initialized and PortIsBF become false and an
        /// init method may be called again.
        /// </summary>
        unsafe public void SerialClose()
        {
            if (m_SerialRefPtr != (void*)0)
            {
                clSerialClose(m_SerialRefPtr);
            }
            // null both pointers
            m_SerialRefPtr = (void*)0;
            m_BFSerialRefPtr = (void*)0;
        }

        public unsafe void FlushPort()
        {
            ThrowUninitializedError();
            // A nonzero status is turned into an exception by ThrowCLError.
            ThrowCLError((ErrorCodes)clFlushPort(m_SerialRefPtr));
        }

        public unsafe uint GetNumBytesAvail()
        {
            ThrowUninitializedError();
            uint numBytes;
            // numBytes is returned only after ThrowCLError accepts the status, so it always comes
            // from a successful call.
            ThrowCLError((ErrorCodes)clGetNumBytesAvail(m_SerialRefPtr, &numBytes));
            return numBytes;
        }

        /// <summary>
        /// Asks the general library to describe a code, passing a fixed manufacturer name string as
        /// NUL-terminated bytes. It is static so ThrowCLError can use it without an instance, and
        /// it throws ApplicationException if the lookup itself fails.
        /// </summary>
        public static unsafe string GetErrorText(ErrorCodes ErrorCode)
        {
            string errText = "";
            // 4096-byte capacity. size tells the native call this limit and is then overwritten
            // with the length of the text.
            byte[] errTextTemp = new byte[4096];
            int size = 4096;
            string ManFacName = "SelsaTro, Inc.";
            byte[] ManName = new byte[4096];
            // Copies the name one byte per char; the rest of the zero-initialized array supplies
            // the terminating NUL.
            for (uint i = 0; i < ManFacName.Length; ++i)
            {
                ManName[i] = (byte)ManFacName[(int)i];
            }
            
            fixed (byte* ManNameTemp = &ManName[0])
            {
                fixed (byte* errTextPtr = &errTextTemp[0])
                {
                    int err = clGetErrorText(ManNameTemp, (int)ErrorCode, errTextPtr, &size);
                    if (err != 0)
                    {
                        throw new ApplicationException(
                            "Could not find error description for this error code.");
                    }
                    
                    // Copies size - 1 bytes, leaving out the last counted byte: for a reported
                    // size of 6, the result has 5 characters taken from bytes 0 to 4. Each byte is
                    // cast straight to char, with no text encoding applied.
                    for (uint i = 0; i < size - 1; ++i)
                    {
                        errText += ((char)errTextTemp[i]).ToString();
                    }
                }
            }
            return errText;
        }

        /// <summary>
        /// Static and needs no open port; the count is returned only after ThrowCLError accepts the
        /// status.
        /// </summary>
        public static unsafe uint GetNumPorts()
        {
            uint numPorts;
            ThrowCLError((ErrorCodes)clGetNumPorts(&numPorts));
            return numPorts;
        }

        /// <remarks>
        ///    ManufacturerName and PortID will contain the port's manufacturer's name and ID.  These bytes will
        ///    be copied to the supplied strings.  The 4096 allows for a 4096 byte string which should be plenty
        ///    for any port.
        /// </remarks>
        public static unsafe void GetPortInfo(uint SerialIndex,
                                ref string ManufacturerName,
                                ref string PortID,
                                ref uint Version)
        {
            // 4096-byte buffers with matching in/out sizes, as in GetErrorText.
            byte [] ManufacturerNameTemp = new byte[4096];
            byte[] PortIDTemp = new byte[4096];
            UInt32 NameBytes = 4096;
            UInt32 IDBytes = 4096;
            UInt32 version;

            fixed (byte* manNamePtr = &ManufacturerNameTemp[0])
            {
                fixed (byte* portIDPtr = &PortIDTemp[0])
                {
                    // On a nonzero status ThrowCLError throws here, so all three ref arguments
                    // keep the caller's values.
                    ThrowCLError((ErrorCodes)clGetPortInfo(
                        SerialIndex, manNamePtr, &NameBytes, portIDPtr, &IDBytes, &version));
                }
            }
            
            ManufacturerName = "";
            // As in GetErrorText, each string gets size - 1 bytes, each byte cast straight to
            // char.
            for (int i = 0; i < NameBytes - 1; ++i)
            {
                ManufacturerName += ((char)ManufacturerNameTemp[i]).ToString();
            }
            
            PortID = "";
            for (int i = 0; i < IDBytes - 1; ++i)
            {
                PortID += ((char)PortIDTemp[i]).ToString();
            }

            Version = version;
        }

        /// <summary>
        /// The mask is returned as BaudRates and may have several flags set, so test it with
        /// HasFlag or a bitwise AND.
        /// </summary>
        public unsafe BaudRates GetSupportedBaudRates()
        {
            ThrowUninitializedError();
            uint baudRates;
            ThrowCLError((ErrorCodes)clGetSupportedBaudRates(m_SerialRefPtr, &baudRates));
            return (BaudRates)baudRates;
        }

        /// <summary>
        /// Pass a single BaudRates flag; its bit value, such as 16 for CL_BAUDRATE_115200, goes to
        /// the native call unchanged.
        /// </summary>
        public unsafe void SetBaudRate(BaudRates BaudRate)
        {
            ThrowUninitializedError();
            ThrowCLError((ErrorCodes)clSetBaudRate(m_SerialRefPtr, (uint)BaudRate));
        }

        #endregion

        #region BFT Only Methods

        /// <summary>
        /// Sets rate and framing through the BF handle. Each enum is cast to uint: CL_BAUDRATE_9600
        /// sends 1, DataBits_8 sends 3 (its ordinal), ParityNone 2 and StopBits_1 0. Invalid
        /// combinations come back as codes such as BFCL_ERROR_2STOP5DATA, which ThrowBFCLError
        /// throws.
        /// </summary>
        public unsafe void BFSerialSettings(BaudRates baudRate, DataBits dataBits,
                                             Parity parity, StopBits stopBits)
        {
            ThrowBFUninitializedError();
            ThrowBFCLError((BFCLErrorCodes)clBFSerialSettings(
                                m_BFSerialRefPtr, (uint)baudRate, (uint)dataBits,
                                (uint)parity, (uint)stopBits));
        }
        /// <summary>
        /// Reads up to MaxBytesToRead bytes through the BF handle and decodes the reported count as
        /// ASCII. Any code other than BF_OK throws, including the cancel warning, so this overload
        /// never returns data read before a cancel.
        /// </summary>
        public unsafe string BFSerialRead(UInt32 MaxBytesToRead)
        {
            ThrowBFUninitializedError();

            UInt32 bufferSize = MaxBytesToRead;
            byte[] bufferTemp = new byte[MaxBytesToRead];

            fixed (byte* bufferPtr = &bufferTemp[0])
            {
                BFCLErrorCodes err = (BFCLErrorCodes)clBFSerialRead(m_BFSerialRefPtr,
                                                                 bufferPtr, &bufferSize);
                if (BFCLErrorCodes.BF_OK != err)
                {
                    ThrowBFCLError(err);
                }
            }
            // Only the first bufferSize bytes are decoded; ASCII decoding turns bytes above 0x7F
            // into '?'.
            return System.Text.Encoding.ASCII.GetString(bufferTemp, 0, (int)bufferSize);
        }

        /// <returns>
        /// BFCLErrorCodes.BF_OK if there are no errors or warnings, otherwise
        /// it returns BFCLErrorCodes.BFCL_WARN_SIG_CANCEL if the read is "cancelled" with
        /// BFSerialCancelRead (there could still be valid data).  If there are other errors, an
        /// exception is thrown.
        /// </returns>
        public unsafe BFCLErrorCodes BFSerialRead(byte[] Buffer, ref UInt32 BufferSize)
        {
            ThrowBFUninitializedError();

            BFCLErrorCodes err;

            fixed (byte *arrayPtr = &Buffer[0])
            {
                UInt32 size = BufferSize;
                err = (BFCLErrorCodes)clBFSerialRead(m_BFSerialRefPtr, 
                                                    arrayPtr, &size);

                // BFCL_WARN_SIG_CANCEL is handled like success: BufferSize receives the count read
                // so far and the code is returned, so a cancelled read can still deliver data. Any
                // other code besides BF_OK throws.
                if (BFCLErrorCodes.BF_OK == err || BFCLErrorCodes.BFCL_WARN_SIG_CANCEL == err)
                {
                    BufferSize = size;
                }
                else
                {
                    ThrowBFCLError(err);
                }
            }
            return err;
        }


        /// <summary>
        /// A pending BFSerialRead then ends with BFCL_WARN_SIG_CANCEL, which the string overload
        /// throws as OperationCanceledException and the buffer overload returns.
        /// </summary>
        public unsafe void BFSerialCancelRead()
        {
            ThrowBFUninitializedError();
            ThrowBFCLError((BFCLErrorCodes)clBFSerialCancelRead(m_BFSerialRefPtr));
        }

        public unsafe BaudRates BFGetBaudRate()
        {
            ThrowBFUninitializedError();

            uint baudRate;

            // The raw uint is returned as a BaudRates value, so 16 reads as CL_BAUDRATE_115200.
            ThrowBFCLError((BFCLErrorCodes)clBFGetBaudRate(m_BFSerialRefPtr, &baudRate));

            return (BaudRates)baudRate;
        }

        /// <summary>
        /// Needs no open port and runs no init guard. The inner call resolves to the static import
        /// of the same name through its pointer parameters, and both numbers are copied to the ref
        /// arguments only after ThrowBFCLError accepts the status.
        /// </summary>
        public unsafe void BFSVersion(ref uint majorVersionRef, ref uint minorVersionRef)
        {
            uint majorVersion, minorVersion;
            ThrowBFCLError((BFCLErrorCodes)BFSVersion(&majorVersion, &minorVersion));
            majorVersionRef = majorVersion;
            minorVersionRef = minorVersion;
        }
        #endregion
    }
}
