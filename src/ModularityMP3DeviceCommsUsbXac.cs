/*
 * Opens the PIN pad's USB device through the Windows SetupAPI and kernel32, then exchanges raw
 * bytes with it through a FileStream. Win32UsbXac finds the first present interface of the device
 * class GUID and opens its path for overlapped I/O. It then wraps the handle in an async
 * FileStream and configures the driver with DeviceIoControl calls. The outer class implements
 * IDeviceComms on top of it, and Open must succeed before Send or Receive because both use
 * XacStream. Receive starts an asynchronous read whose callback signals one of the shared
 * _deviceCommEvents, and the waiting thread turns whichever event fires first into data or a
 * specific exception, while Cancel from another thread signals the same event set.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;
using TELNOVO.PaymentTransactionEngine;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.Modularity
{
    /// <summary>
    /// Implements IDeviceComms over the USB connection, relying on DeviceCommsBase for the receive
    /// buffer, the event array, the receive timer, the stored exception and trace events.
    /// </summary>
    internal class ModularityMP3DeviceCommsUsbXac : DeviceCommsBase, IDeviceComms, IDisposable
    {
        /// <summary>
        /// Owns the native handle and the stream built on it; Dispose and Close release both, and
        /// XacStream stays null until Open gets past the CreateFile check.
        /// </summary>
        internal class Win32UsbXac : IDisposable
        {
            #region WIN32 DLL Declarations

            // setupapi.dll
            private static class Win32SetupApiDll_NativeMethods
            {
                /// <summary>
                /// SetupDiGetClassDevs flags: list only devices currently present, and treat the
                /// GUID as a device interface class rather than a setup class.
                /// </summary>
                public const int DigcfPresent = 0x00000002;
                public const int DigcfDeviceinterface = 0x00000010;

                /// <summary>
                /// Sequential layout mirrors the native SP_DEVICE_INTERFACE_DATA so it can be
                /// passed by reference to SetupDiEnumDeviceInterfaces.
                /// </summary>
                [StructLayout(LayoutKind.Sequential)]
                internal struct SPDeviceInterfaceData
                {
                    internal Int32 cbSize;
                    internal Guid InterfaceClassGuid;
                    internal Int32 Flags;
                    internal IntPtr Reserved;
                }

                [DllImportAttribute("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
                internal static extern IntPtr SetupDiGetClassDevs(
                   ref Guid classGuid,
                   IntPtr enumerator,
                   IntPtr hwndParent,
                   int flags);

                [DllImportAttribute("setupapi.dll", SetLastError = true)]
                internal static extern bool SetupDiEnumDeviceInterfaces(
                   IntPtr deviceInfoSet,
                   IntPtr deviceInfoData,
                   ref Guid interfaceClassGuid,
                   Int32 memberIndex,
                   ref SPDeviceInterfaceData deviceInterfaceData);

                /// <summary>
                /// Called twice in Open: first with a null buffer only to learn requiredSize, then
                /// with a buffer of that size to get the device path.
                /// </summary>
                [DllImportAttribute("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
                internal static extern bool SetupDiGetDeviceInterfaceDetail(
                   IntPtr deviceInfoSet,
                   ref SPDeviceInterfaceData deviceInterfaceData,
                   IntPtr deviceInterfaceDetailData,
                   int deviceInterfaceDetailDataSize,
                   ref int requiredSize,
                   IntPtr deviceInfoData);

                [DllImportAttribute("setupapi.dll", SetLastError = true)]
                internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);
            }

            // kernel32.dll
            private static class Win32Kernel32Dll_NativeMethods
            {
                public const int FileShareRead = 0x00000001;
                public const int FileShareWrite = 0x00000002;
                public const uint GenericRead = 0x80000000;
                public const int GenericWrite = 0x40000000;
                public const int InvalidHandleValue = -1;
                public const int OpenExisting = 3;
                public const int OVERLAPPED = 0x40000000;

                public const uint FILE_DEVICE_UNKNOWN = 0x00000022;
                public const uint METHOD_BUFFERED = 0;
                public const uint FILE_ANY_ACCESS = 0;

                private static uint IOCTL_XAC_RESET_DEVICE = CTL_CODE(FILE_DEVICE_UNKNOWN, 0x01, METHOD_BUFFERED, FILE_ANY_ACCESS);

                [DllImport("kernel32.dll", SetLastError = true,
                        CharSet = CharSet.Unicode)]
                internal static extern SafeFileHandle CreateFile(
                  String lpFileName,
                  uint dwDesiredAccess,
                  int dwShareMode,
                  IntPtr lpSecurityAttributes,
                  int dwCreationDisposition,
                  int dwFlagsAndAttributes,
                  SafeFileHandle hTemplateFile
                );

                [DllImport("Kernel32.dll", SetLastError = true)]
                public static extern bool DeviceIoControl(SafeFileHandle hDevice, uint ioControlCode, byte[] inBuffer
                , int inBufferSize, byte[] outBuffer, int outBufferSize, out int pBytesReturned, IntPtr overlapped);

                /// <summary>
                /// Packs an IOCTL code the way the Windows CTL_CODE macro does: device type from
                /// bit 16 up, access in bits 14-15, function in bits 2-13, method in bits 0-1. For
                /// example CTL_CODE(0x22, 5, 0, 0) gives 0x220000 | 0x14 = 0x220014.
                /// </summary>
                public static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
                {
                    return ((DeviceType) << 16) | ((Access) << 14) | ((Function) << 2) | (Method);
                }
            }

            #endregion

            #region Class Variables

            // pipe index
            private const uint XAC_IOCTL_INDEX = 0;

            // XAC Device Guid
            private static Guid XacPINPadGuid = new Guid("9B607DC8-A35C-4D6F-B127-C00D1D42DF81");

            private SafeFileHandle _xacHandle;

            /// <summary>
            /// Driver control codes with functions 1 to 5, all buffered with any access; Open sends
            /// only the max-open and set-timeout codes.
            /// </summary>
            private static uint IOCTL_XAC_RESET_DEVICE = Win32Kernel32Dll_NativeMethods.CTL_CODE(Win32Kernel32Dll_NativeMethods.FILE_DEVICE_UNKNOWN, 0x01, Win32Kernel32Dll_NativeMethods.METHOD_BUFFERED, Win32Kernel32Dll_NativeMethods.FILE_ANY_ACCESS);
            private static uint IOCTL_XAC_RESET_PIPE = Win32Kernel32Dll_NativeMethods.CTL_CODE(Win32Kernel32Dll_NativeMethods.FILE_DEVICE_UNKNOWN, 0x02, Win32Kernel32Dll_NativeMethods.METHOD_BUFFERED, Win32Kernel32Dll_NativeMethods.FILE_ANY_ACCESS);
            private static uint IOCTL_XAC_SET_TIMEOUT = Win32Kernel32Dll_NativeMethods.CTL_CODE(Win32Kernel32Dll_NativeMethods.FILE_DEVICE_UNKNOWN, 0x03, Win32Kernel32Dll_NativeMethods.METHOD_BUFFERED, Win32Kernel32Dll_NativeMethods.FILE_ANY_ACCESS);
            private static uint IOCTL_XAC_GET_STATUS = Win32Kernel32Dll_NativeMethods.CTL_CODE(Win32Kernel32Dll_NativeMethods.FILE_DEVICE_UNKNOWN, 0x04, Win32Kernel32Dll_NativeMethods.METHOD_BUFFERED, Win32Kernel32Dll_NativeMethods.FILE_ANY_ACCESS);
            private static uint IOCTL_XAC_MAX_OPEN = Win32Kernel32Dll_NativeMethods.CTL_CODE(Win32Kernel32Dll_NativeMethods.FILE_DEVICE_UNKNOWN, 0x05, Win32Kernel32Dll_NativeMethods.METHOD_BUFFERED, Win32Kernel32Dll_NativeMethods.FILE_ANY_ACCESS);


            #endregion

            #region Member Variables

            /// <summary>
            /// Public so the outer class reads and writes it directly; stays null until Open
            /// creates it.
            /// </summary>
            public FileStream XacStream = null;

            #endregion

            #region Constructors / Destructors

            public Win32UsbXac()
            {
            }
            public void Dispose()
            {
                if (XacStream != null) XacStream.Dispose();
                if (_xacHandle != null) _xacHandle.Dispose();
            }
            #endregion


            #region Member Functions

            /// <summary>
            /// Returns false at the first failed step; the outer Open turns false into a device
            /// error.
            /// </summary>
            public bool Open()
            {
                Win32SetupApiDll_NativeMethods.SPDeviceInterfaceData spInterfaceData = new Win32SetupApiDll_NativeMethods.SPDeviceInterfaceData();
                Int32 requiredSize = 0;

                IntPtr gClassDevs = Win32SetupApiDll_NativeMethods.SetupDiGetClassDevs(
                   ref XacPINPadGuid,
                   IntPtr.Zero,
                   IntPtr.Zero,
                   Win32SetupApiDll_NativeMethods.DigcfPresent | Win32SetupApiDll_NativeMethods.DigcfDeviceinterface);

                // cbSize must hold the managed struct size before enumeration, or the API rejects
                // the struct.
                spInterfaceData.cbSize = Marshal.SizeOf(spInterfaceData);

                // Only member index 0 is asked for, so with several pads attached the first one
                // enumerated is opened.
                bool success = Win32SetupApiDll_NativeMethods.SetupDiEnumDeviceInterfaces(
                   gClassDevs,
                   IntPtr.Zero,
                   ref XacPINPadGuid,
                   0,
                   ref spInterfaceData);

                // No present interface of this class, meaning no pad attached, ends the open here
                // with false.
                if (!success)
                {
                    Win32SetupApiDll_NativeMethods.SetupDiDestroyDeviceInfoList(gClassDevs);
                    return success;
                }

                // First call to retrieve the pficlData->DevicePath size
                Win32SetupApiDll_NativeMethods.SetupDiGetDeviceInterfaceDetail(
                        gClassDevs,
                        ref spInterfaceData,
                        IntPtr.Zero,
                        0,
                        ref requiredSize,
                        IntPtr.Zero);

                // requiredSize from the sizing call covers the cbSize field plus the
                // null-terminated device path.
                IntPtr detailDataBuffer = Marshal.AllocHGlobal(requiredSize);
                // Writes the cbSize the native detail struct expects, not the buffer size: 4 bytes
                // plus one character on 32-bit (6 for Unicode), 8 on 64-bit because of structure
                // padding; the API rejects other values.
                Marshal.WriteInt32(detailDataBuffer, 
                    (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);

                success = Win32SetupApiDll_NativeMethods.SetupDiGetDeviceInterfaceDetail(
                        gClassDevs,
                        ref spInterfaceData,
                        detailDataBuffer,
                        requiredSize,
                        ref requiredSize,
                        IntPtr.Zero);

                if (!success)
                {
                    Marshal.FreeHGlobal(detailDataBuffer);
                    Win32SetupApiDll_NativeMethods.SetupDiDestroyDeviceInfoList(gClassDevs);
                    return success;
                }
                // Find the DevicePath
                IntPtr pDevicePath = new IntPtr((Int64)detailDataBuffer + 4);

                // The device path begins right after the 4-byte cbSize field, at offset 4 of the
                // buffer, and ends at its null terminator.
                string devicePath = Marshal.PtrToStringAuto(pDevicePath);
                Marshal.FreeHGlobal(detailDataBuffer);
                Win32SetupApiDll_NativeMethods.SetupDiDestroyDeviceInfoList(gClassDevs);
                // Opens the device path for read and write with overlapped I/O, letting other
                // opens share read and write access.
                _xacHandle = Win32Kernel32Dll_NativeMethods.CreateFile(devicePath,
                 Win32Kernel32Dll_NativeMethods.GenericWrite | Win32Kernel32Dll_NativeMethods.GenericRead,
                  Win32Kernel32Dll_NativeMethods.FileShareWrite | Win32Kernel32Dll_NativeMethods.FileShareRead,
                  IntPtr.Zero,
                  Win32Kernel32Dll_NativeMethods.OpenExisting,
                  Win32Kernel32Dll_NativeMethods.OVERLAPPED,
                  new SafeFileHandle(IntPtr.Zero, true));

                if (_xacHandle.IsInvalid) return false;

                // isAsync true matches the overlapped flag given to CreateFile, so BeginRead in
                // Receive runs as overlapped I/O; 4096 is the stream's internal buffer size.
                XacStream = new FileStream(_xacHandle,
                    FileAccess.ReadWrite, 4096, true);
                if (XacStream == null) 
                { 
                    _xacHandle.Close(); 
                    return false; 
                }

                // Set XAC to open count 2 , the count 1 is from CreateFile

                // The driver takes a 4-byte little-endian int; sizeof(Int32) passes exactly those
                // bytes and no output buffer is supplied.
                byte[] inBuffer = BitConverter.GetBytes(2);
                int bytesReturned;
                success = Win32Kernel32Dll_NativeMethods.DeviceIoControl(_xacHandle,
                    IOCTL_XAC_MAX_OPEN, inBuffer, sizeof(Int32), null, 0, out bytesReturned, IntPtr.Zero);
                if (!success) { Close(); return success; }

                // Set read timeout to 300ms
                byte[] timeoutBuffer = BitConverter.GetBytes(300);
                success = Win32Kernel32Dll_NativeMethods.DeviceIoControl(_xacHandle,
                    IOCTL_XAC_SET_TIMEOUT, timeoutBuffer, sizeof(Int32), null, 0, out bytesReturned, IntPtr.Zero);
                if (!success) { Close(); return success; }

                return true;
            }

            /// <summary>
            /// Closes the stream, which flushes what it holds, and then the handle; a later Open
            /// assigns a fresh handle and stream, so the object can be reopened.
            /// </summary>
            public void Close()
            {
                if (XacStream != null) XacStream.Close();
                if (_xacHandle != null) _xacHandle.Close();
            }

            #endregion
        }

        /// <summary>
        /// Created once per instance and reused across Open and Close cycles.
        /// </summary>
        private Win32UsbXac _win32UsbXac;

        /// <summary>
        /// True from the start of a read until it brings data or fails; one read at a time uses
        /// the shared _receiveBuffer.
        /// </summary>
        private bool _readPending;

        #region Constructors / Destructors

        public ModularityMP3DeviceCommsUsbXac()
        {
            _win32UsbXac = new Win32UsbXac();
        }
        public override void Dispose()
        {
            if (_win32UsbXac != null) _win32UsbXac.Dispose();
            base.Dispose();
        }
        #endregion

        #region IDeviceComms implementation

        /// <summary>
        /// _isOpen is recorded before the throw, so a failed open leaves the base class marked
        /// closed.
        /// </summary>
        public void Open(params object[] openParameters)
        {
            _isOpen = _win32UsbXac.Open();
            if (!_isOpen) throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.MSG_OPERATOR_DEVICE_ERROR));
            OnTraceEvent(TraceEventArgs.Mode.Comms, "{Open}");
        }

        public void Close()
        {
            _win32UsbXac.Close();
            _isOpen = false;
            OnTraceEvent(TraceEventArgs.Mode.Comms, "{Close}");
        }

        /// <summary>
        /// Only signals the cancel event; a Receive blocked in WaitAny wakes and throws
        /// ReceiveCancelledException.
        /// </summary>
        public void Cancel()
        {
            _deviceCommEvents[(int)EventIndex.ReceiveCancel].Set();
        }

        /// <summary>
        /// Writes length bytes from the start of data in one call and returns length as given; an
        /// IOException becomes a PTxCoreException carrying the original message and exception type
        /// name.
        /// </summary>
        public int Send(byte[] data, int length, string traceLabel)
        {
            OnTraceEvent(TraceEventArgs.Mode.CommsVerbose, traceLabel);
            try
            {
                _win32UsbXac.XacStream.Write(data, 0, length);
                OnTraceEvent(TraceEventArgs.Mode.CommsVerbose, data, length); 
            }
            catch (IOException e)
            {
                throw new PTxCoreException(
                    $"ModularityMP3DeviceCommsUsbXac Exception (SEND): {e.Message}", e.GetType().Name);
            }
            return length;
        }

        public byte[] Receive(double timeout)
        {
            // Any timer left from a previous call is stopped first; a timeout of zero or less
            // starts none, leaving only the system timeout in WaitAny.
            StopReceiveTimer();
            if (timeout > 0) StartReceiveTimer(timeout);
            // A read still pending from a call that timed out or was cancelled serves this call,
            // so no second read shares _receiveBuffer with it.
            if (!_readPending)
            {
                // Clearing before the read keeps _receiveBufferLength at zero until the callback sets
                // it.
                ClearBuffer();
                _readPending = true;

                // Asks for up to 4096 bytes into the shared _receiveBuffer, which must be at least
                // that long; the callback runs when the read completes, with however many bytes the
                // device delivered.
                _win32UsbXac.XacStream.BeginRead(_receiveBuffer, 0,
                        4096, StreamReceiveDataListener, _receiveBuffer);
            }

            // The case labels depend on each EventIndex value matching that event's position in
            // _deviceCommEvents; every branch stops the receive timer before leaving.
            switch (WaitHandle.WaitAny(_deviceCommEvents, GetSystemTimeoutValue()))
            {
                case (int)EventIndex.ReceiveData:
                    StopReceiveTimer();
                    // Copies only the bytes the read reported, so a 37-byte read yields a
                    // 37-element array.
                    byte[] received = new byte[_receiveBufferLength];
                    Array.Copy(_receiveBuffer, received, _receiveBufferLength);
                    return received;
                case (int)EventIndex.ReceiveTimeout:
                    StopReceiveTimer();
                    throw new CommandTimeoutException();
                case (int)EventIndex.ReceiveCancel:
                    StopReceiveTimer();
                    throw new ReceiveCancelledException();
                case (int)EventIndex.Exception:
                    StopReceiveTimer();
                    throw new GeneralErrorException(
                        "ModularityMP3DeviceCommsUsbXac Exception (RECEIVE)", _storedException);
                // WaitTimeout comes back when no event fires within GetSystemTimeoutValue(),
                // independent of the caller's timeout.
                case WaitHandle.WaitTimeout:
                    StopReceiveTimer();
                    throw new SystemTimeoutException();
                default:
                    StopReceiveTimer();
                    throw new GeneralErrorException(
                        "ModularityMP3DeviceCommsUsbXac Unhandled Condition");
            }
        }

        #endregion

        #region Member Functions

        public void ClearBuffer()
        {
            Array.Clear(_receiveBuffer, 0, _receiveBuffer.Length);
            _receiveBufferLength = 0;
        }

        /// <summary>
        /// Runs when the read completes; a read returning zero bytes (the device's 300 ms read
        /// timeout) signals nothing and is issued again, so Receive keeps waiting for data, a
        /// timeout or cancel. A failure is stored in _storedException before its event is set, so
        /// Receive can wrap it.
        /// </summary>
        private void StreamReceiveDataListener(IAsyncResult iar)
        {
            // Returns at once if a completion arrives while no stream exists.
            if (_win32UsbXac.XacStream == null) return;
            try
            {
                _receiveBufferLength = _win32UsbXac.XacStream.EndRead(iar);
                if (_receiveBufferLength > 0)
                {
                    _readPending = false;
                    _deviceCommEvents[(int)EventIndex.ReceiveData].Set();
                }
                else
                {
                    _win32UsbXac.XacStream.BeginRead(_receiveBuffer, 0,
                            4096, StreamReceiveDataListener, _receiveBuffer);
                }
            }
            catch (Exception e)
            {
                _readPending = false;
                _storedException = new PTxCoreException("StreamReceiveDataListener Exception", e.GetType().Name);
                _deviceCommEvents[(int)EventIndex.Exception].Set();
            }
        }

        #endregion
    }
}
