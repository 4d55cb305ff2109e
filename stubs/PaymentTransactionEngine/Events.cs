/*
 * Stand-in for the payment transaction engine that loads PIN pad drivers: the event arguments
 * and enums that drivers hand back to the engine.
 */
using System;

namespace TELNOVO.PaymentTransactionEngine
{
    public class EventLogArgs : EventArgs
    {
        public enum Level { Info, Debug, Debug3 }

        public Level LogLevel { get; private set; }
        public string Text { get; private set; }
        public bool IsError { get; private set; }

        public EventLogArgs(Level level, string text, bool isError)
        {
            LogLevel = level;
            Text = text;
            IsError = isError;
        }
    }

    public class TraceEventArgs : EventArgs
    {
        public enum Mode { Comms, CommsVerbose }

        public Mode TraceMode { get; private set; }
        public string Text { get; private set; }

        public TraceEventArgs(Mode mode, string text)
        {
            TraceMode = mode;
            Text = text;
        }
    }

    /// <summary>
    /// Credit and Debit stay consecutive: a menu selection n comes back as n + Credit.
    /// </summary>
    public enum PINPadEvent { None, Yes, Cancel, Clear, Timeout, Credit, Debit }

    public enum PinEntryPrompt { EnterPin }
}
