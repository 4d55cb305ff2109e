/*
 * Stand-in for the payment transaction engine that loads PIN pad drivers: the base class that
 * drivers derive from, with the engine's constants, logging, port handling, card data parsing and
 * display strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;

namespace TELNOVO.PaymentTransactionEngine
{
    public class UnexpectedResponseException : Exception { }

    public abstract class PINPadBase
    {
        // CardEntryMode values
        protected const int ENTRY_TIMEOUT = 1;
        protected const int CARD_ENTRY_FAILURE = 2;
        protected const int CARD_ENTRY_CANCELLED = 3;
        protected const int CARD_READ_ERROR = 4;
        protected const int CARD_BLOCKED = 5;
        protected const int CARD_REMOVED = 6;
        protected const int DEVICE_TIMEOUT = 7;
        protected const int DEVICE_ERROR = 8;

        // CardEntryMethod values
        protected const int CARD_READ = 11;
        protected const int CARD_INSERTED = 12;
        protected const int CTLS_CARD_READ = 13;
        protected const int CTLS_ICC = 14;

        // FallbackMethod and CardReadStatus values
        protected const int SWIPE_FALLBACK = 21;
        protected const int CHIP_READ_ERROR = 31;

        private static readonly Regex _track1Pattern = new Regex(@"^%?B(\d{1,19})\^([^^]*)\^(\d{4})");
        private static readonly Regex _track2Pattern = new Regex(@"^;?(\d{1,19})[=D](\d{4})(\d{3})?");

        protected PTxCoreConfig _configObj;
        protected TagsObject _tagsObj;
        protected bool _open;
        protected IDeviceComms _deviceComms;
        protected PTxCore.Language _cardHolderLanguage;
        protected bool _cardInserted;
        protected bool _signatureCaptureSupported;
        protected bool _pinOperationsSupported;

        public event EventHandler<EventLogArgs> PINPadEventLog;
        public event EventHandler<TraceEventArgs> PINPadTraceEvent;

        protected PINPadBase(PTxCoreConfig config, TagsObject tagsObj)
        {
            _configObj = config;
            _tagsObj = tagsObj;
            _cardHolderLanguage = config.Merchant.Language;
        }

        protected void TriggerEventLog(EventLogArgs.Level level, string text, bool isError = false)
        {
            PINPadEventLog?.Invoke(this, new EventLogArgs(level, text, isError));
        }

        protected void TriggerEventLog(EventLogArgs.Level level, List<string> lines)
        {
            foreach (string line in lines)
                TriggerEventLog(level, line);
        }

        protected void TriggerPINPadTraceEvent(object sender, TraceEventArgs e)
        {
            PINPadTraceEvent?.Invoke(this, e);
        }

        protected void OpenPort(string portName, int baudRate, int dataBits, Parity parity)
        {
            OpenComms(portName, baudRate, dataBits, parity);
        }

        protected void OpenPort(string ipAddress, int ipPort)
        {
            OpenComms(ipAddress, ipPort);
        }

        private void OpenComms(params object[] openParameters)
        {
            _deviceComms = new DeviceCommsStream();
            _deviceComms.TraceEvent += TriggerPINPadTraceEvent;
            _deviceComms.Open(openParameters);
            _deviceComms.ClearBuffer();
            _open = true;
        }

        protected void ClosePort()
        {
            if (_deviceComms != null)
            {
                _deviceComms.Close();
                _deviceComms.Dispose();
                _deviceComms = null;
            }
            _open = false;
        }

        /// <summary>
        /// Reads the PAN, cardholder name and expiry date (YYMM) from "%B...^NAME^YYMM...?".
        /// </summary>
        protected void ParseTrack1(string track1)
        {
            Match match = _track1Pattern.Match(track1 ?? "");
            if (!match.Success)
                return;
            _tagsObj.SetStringValue(TagsObject.Element.AccountNumber, match.Groups[1].Value);
            _tagsObj.SetStringValue(TagsObject.Element.CardholderName, match.Groups[2].Value.Trim());
            _tagsObj.SetStringValue(TagsObject.Element.ExpirationDate, match.Groups[3].Value);
        }

        /// <summary>
        /// Reads the PAN, expiry date (YYMM) and service code from the CardTrack2 element.
        /// </summary>
        protected void ParseTrack2()
        {
            Match match = _track2Pattern.Match(_tagsObj.GetStringValue(TagsObject.Element.CardTrack2));
            if (!match.Success)
                return;
            _tagsObj.SetStringValue(TagsObject.Element.AccountNumber, match.Groups[1].Value);
            _tagsObj.SetStringValue(TagsObject.Element.ExpirationDate, match.Groups[2].Value);
            _tagsObj.SetStringValue(TagsObject.Element.ServiceCode, match.Groups[3].Value);
        }

        /// <summary>
        /// Drops the trailing F pad of EMV tag 57 and anything past track 2's 37 characters.
        /// </summary>
        protected string TrimT57Track2Data(string track2)
        {
            track2 = track2.TrimEnd('F', 'f');
            return track2.Length > 37 ? track2.Substring(0, 37) : track2;
        }

        protected string TrimT5AAppPan(string appPan)
        {
            return appPan.TrimEnd('F', 'f');
        }

        protected string GetTransactionString()
        {
            string name = ((PTxCore.TxnType)_tagsObj.GetIntValue(TagsObject.Element.TxnType)).ToString();
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.Replace('_', ' ').ToLowerInvariant());
        }

        /// <summary>
        /// The amount in minor units, with the merchant currency's decimal places.
        /// </summary>
        protected string GetAmountString(int minorUnits)
        {
            int decimalPlaces = LanguageUtils.GetCurrencyDecimalPlaces(_configObj.Merchant.CurrencyCode);
            decimal amount = minorUnits / (decimal)Math.Pow(10, decimalPlaces);
            return amount.ToString("F" + decimalPlaces, CultureInfo.InvariantCulture);
        }

        protected string GetAmountConfirmationString()
        {
            return GetAmountString(_tagsObj.GetIntValue(TagsObject.Element.InputAmount)) + " OK?";
        }

        /// <summary>
        /// True when the key's expiry date (YYMMDD, in this century) is before today, or cannot be read.
        /// </summary>
        protected static bool IsCapkExpired(string expiryDate)
        {
            DateTime expiry;
            if (!DateTime.TryParseExact("20" + expiryDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry))
                return true;
            return expiry < DateTime.Today;
        }

        protected static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}
