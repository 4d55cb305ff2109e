/*
 * Stand-in for the payment transaction engine that loads PIN pad drivers: the device comms that
 * drivers talk through, their shared base (receive buffer, events, receive timer, exceptions), and
 * the comms over a stream, for serial ports and Ethernet.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;

namespace TELNOVO.PaymentTransactionEngine
{
    public interface IDeviceComms : IDisposable
    {
        event EventHandler<TraceEventArgs> TraceEvent;

        void Open(params object[] openParameters);
        void Close();
        void Cancel();
        int Send(byte[] data, int length, string traceLabel);
        byte[] Receive(double timeout);
        void ClearBuffer();
        void RemoveFromReceiveBuffer(int length, string traceLabel);
    }

    public abstract class DeviceCommsBase : IDisposable
    {
        public class CommandTimeoutException : Exception { }

        public class ReceiveCancelledException : Exception { }

        public class SystemTimeoutException : Exception { }

        public class GeneralErrorException : Exception
        {
            public GeneralErrorException(string message) : base(message) { }

            public GeneralErrorException(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// Each value is the position of its event in _deviceCommEvents.
        /// </summary>
        protected enum EventIndex
        {
            ReceiveData = 0,
            ReceiveTimeout = 1,
            ReceiveCancel = 2,
            Exception = 3,
        }

        /// <summary>
        /// Longer than any command timeout a driver passes to Receive.
        /// </summary>
        private const int SystemTimeoutValue = 40 * 1000;

        protected readonly AutoResetEvent[] _deviceCommEvents;
        protected byte[] _receiveBuffer = new byte[4096];
        protected int _receiveBufferLength;
        protected Exception _storedException;
        protected bool _isOpen;
        protected readonly object _bufferLock = new object();

        private readonly System.Timers.Timer _receiveTimer = new System.Timers.Timer();

        public event EventHandler<TraceEventArgs> TraceEvent;

        protected DeviceCommsBase()
        {
            _deviceCommEvents = new AutoResetEvent[Enum.GetNames(typeof(EventIndex)).Length];
            for (int i = 0; i < _deviceCommEvents.Length; i++)
                _deviceCommEvents[i] = new AutoResetEvent(false);

            _receiveTimer.AutoReset = false;
            _receiveTimer.Elapsed += (sender, e) => _deviceCommEvents[(int)EventIndex.ReceiveTimeout].Set();
        }

        protected void StartReceiveTimer(double timeout)
        {
            _deviceCommEvents[(int)EventIndex.ReceiveTimeout].Reset();
            _receiveTimer.Interval = timeout;
            _receiveTimer.Start();
        }

        protected void StopReceiveTimer()
        {
            _receiveTimer.Stop();
        }

        protected int GetSystemTimeoutValue()
        {
            return SystemTimeoutValue;
        }

        protected void OnTraceEvent(TraceEventArgs.Mode mode, string text)
        {
            TraceEvent?.Invoke(this, new TraceEventArgs(mode, text));
        }

        protected void OnTraceEvent(TraceEventArgs.Mode mode, byte[] data, int length)
        {
            OnTraceEvent(mode, BitConverter.ToString(data, 0, length));
        }

        /// <summary>
        /// Drops the first length bytes of the receive buffer and keeps what follows them.
        /// </summary>
        public void RemoveFromReceiveBuffer(int length, string traceLabel)
        {
            lock (_bufferLock)
            {
                length = Math.Min(length, _receiveBufferLength);
                OnTraceEvent(TraceEventArgs.Mode.CommsVerbose, traceLabel);
                OnTraceEvent(TraceEventArgs.Mode.CommsVerbose, _receiveBuffer, length);
                Array.Copy(_receiveBuffer, length, _receiveBuffer, 0, _receiveBufferLength - length);
                _receiveBufferLength -= length;
            }
        }

        public virtual void Dispose()
        {
            _receiveTimer.Dispose();
        }
    }

    /// <summary>
    /// Comms over a stream: a serial port's (portName, baudRate, dataBits, parity) or a TCP
    /// connection's (ipAddress, ipPort). A background read appends what arrives to the receive
    /// buffer; Receive hands back all bytes held and leaves them there until removed.
    /// </summary>
    public class DeviceCommsStream : DeviceCommsBase, IDeviceComms
    {
        private SerialPort _serialPort;
        private TcpClient _tcpClient;
        private Stream _stream;

        public void Open(params object[] openParameters)
        {
            if (openParameters.Length == 2)
            {
                _tcpClient = new TcpClient((string)openParameters[0], (int)openParameters[1]);
                _stream = _tcpClient.GetStream();
            }
            else
            {
                _serialPort = new SerialPort((string)openParameters[0], (int)openParameters[1],
                    (Parity)openParameters[3], (int)openParameters[2]);
                _serialPort.Open();
                _stream = _serialPort.BaseStream;
            }
            _isOpen = true;
            new Thread(ReadLoop) { IsBackground = true }.Start(_stream);
            OnTraceEvent(TraceEventArgs.Mode.Comms, "{Open}");
        }

        public void Close()
        {
            _isOpen = false;
            if (_stream != null) _stream.Close();
            if (_tcpClient != null) _tcpClient.Close();
            if (_serialPort != null) _serialPort.Close();
            OnTraceEvent(TraceEventArgs.Mode.Comms, "{Close}");
        }

        public void Cancel()
        {
            _deviceCommEvents[(int)EventIndex.ReceiveCancel].Set();
        }

        public int Send(byte[] data, int length, string traceLabel)
        {
            OnTraceEvent(TraceEventArgs.Mode.CommsVerbose, traceLabel);
            try
            {
                _stream.Write(data, 0, length);
                OnTraceEvent(TraceEventArgs.Mode.CommsVerbose, data, length);
            }
            catch (IOException e)
            {
                throw new PTxCoreException($"DeviceCommsStream Exception (SEND): {e.Message}", e.GetType().Name);
            }
            return length;
        }

        public byte[] Receive(double timeout)
        {
            StopReceiveTimer();
            if (timeout > 0) StartReceiveTimer(timeout);

            int waitEvent = WaitHandle.WaitAny(_deviceCommEvents, GetSystemTimeoutValue());
            StopReceiveTimer();
            switch (waitEvent)
            {
                case (int)EventIndex.ReceiveData:
                    lock (_bufferLock)
                    {
                        byte[] received = new byte[_receiveBufferLength];
                        Array.Copy(_receiveBuffer, received, _receiveBufferLength);
                        return received;
                    }
                case (int)EventIndex.ReceiveTimeout:
                    throw new CommandTimeoutException();
                case (int)EventIndex.ReceiveCancel:
                    throw new ReceiveCancelledException();
                case (int)EventIndex.Exception:
                    throw new GeneralErrorException("DeviceCommsStream Exception", _storedException);
                default:
                    throw new SystemTimeoutException();
            }
        }

        public void ClearBuffer()
        {
            lock (_bufferLock)
            {
                Array.Clear(_receiveBuffer, 0, _receiveBuffer.Length);
                _receiveBufferLength = 0;
            }
        }

        private void ReadLoop(object state)
        {
            Stream stream = (Stream)state;
            byte[] chunk = new byte[_receiveBuffer.Length];
            try
            {
                int count;
                while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    lock (_bufferLock)
                    {
                        if (_receiveBufferLength + count > _receiveBuffer.Length)
                            Array.Resize(ref _receiveBuffer, _receiveBufferLength + count);
                        Array.Copy(chunk, 0, _receiveBuffer, _receiveBufferLength, count);
                        _receiveBufferLength += count;
                    }
                    _deviceCommEvents[(int)EventIndex.ReceiveData].Set();
                }
            }
            catch (Exception e)
            {
                if (!_isOpen) return;
                _storedException = new PTxCoreException("DeviceCommsStream Exception (RECEIVE): " + e.Message, e.GetType().Name);
                _deviceCommEvents[(int)EventIndex.Exception].Set();
            }
        }

        public override void Dispose()
        {
            if (_isOpen) Close();
            base.Dispose();
        }
    }
}
