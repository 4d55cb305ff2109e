/*
 * Stand-in for the payment transaction engine that loads PIN pad drivers: the engine's core
 * properties, its exception and the PTxCore helpers that the driver calls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace TELNOVO.PaymentTransactionEngine
{
    public static class PTxCoreProperties
    {
        private static string _driversFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Always ends with a path separator, since drivers append their file name to it.
        /// </summary>
        public static string DriversFolder
        {
            get { return _driversFolder; }
            set { _driversFolder = value.EndsWith(Path.DirectorySeparatorChar.ToString()) ? value : value + Path.DirectorySeparatorChar; }
        }

        public static string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public static bool EnableEmvAmountConfirmPrompt { get; set; }
    }

    public class PTxCoreException : Exception
    {
        public PTxCoreException(string message) : base(message) { }

        /// <summary>
        /// Names the type of the exception that caused this one as its source.
        /// </summary>
        public PTxCoreException(string message, string exceptionType) : base(message)
        {
            Source = exceptionType;
        }
    }

    public class PTxCore
    {
        public enum DeviceConnectionType { SerialPort, Ethernet, Usb }

        public enum Language { ENGLISH, HEBREW }

        public enum TxnType { SALE, CREDIT, REFUNDED_SALE, VOID_SALE, VOID_REFUND, VOID_CREDIT }

        /// <summary>
        /// POS entry mode values (EMV tag 9F39) reported by the pad.
        /// </summary>
        public static class CtlEntryMode
        {
            public const string STATIC_SWIPE = "90";
            public const string CONTACTLESS_MSR = "91";
            public const string CONTACTLESS_EMV = "07";
        }

        public static class CryptogramType
        {
            public const byte AAC = 0x00;
            public const byte TC = 0x40;
            public const byte ARQC = 0x80;
        }

        /// <summary>
        /// The cryptogram type held in the top two bits of the Cryptogram Information Data (9F27).
        /// </summary>
        public static byte GetCryptogramType(string cid)
        {
            byte value;
            if (!byte.TryParse(cid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                return CryptogramType.AAC;
            return (byte)(value & 0xC0);
        }

        public static bool IsTechnicalFallbackAllowed(TagsObject tagsObj, PTxCoreConfig config)
        {
            return config.EMV.EnableEMV && tagsObj.GetBoolValue(TagsObject.Element.EmvFallbackAllowed);
        }

        /// <summary>
        /// True when the CVM Results (9F34) name enciphered PIN verified online.
        /// </summary>
        public static bool IsContactlessOnlinePinRequired(TagsObject tagsObj)
        {
            string cvmResults = tagsObj.GetStringValue(TagsObject.Element.CvmResults);
            if (cvmResults.Length < 2)
                return false;
            return (B2Utilities.StringToHexArray(cvmResults.Substring(0, 2))[0] & 0x3F) == 0x02;
        }

        /// <summary>
        /// Builds Visa's Terminal Transaction Qualifiers (9F66) as 8 hex digits.
        /// </summary>
        public static string SetVisaTTQ(string terminalCapabilities, string contactlessTerminalCapabilities,
            int offlineFloorLimit, bool enableMobileDeviceCvm)
        {
            byte[] ttq = new byte[4];
            byte[] contactCaps = B2Utilities.StringToHexArray(terminalCapabilities);
            byte[] contactlessCaps = B2Utilities.StringToHexArray(contactlessTerminalCapabilities);

            ttq[0] = 0x20;
            if (contactCaps.Length > 0 && (contactCaps[0] & 0x40) != 0)
                ttq[0] |= 0x10;
            if (contactlessCaps.Length > 1 && (contactlessCaps[1] & 0x40) != 0)
                ttq[0] |= 0x04;
            if (contactlessCaps.Length > 1 && (contactlessCaps[1] & 0x20) != 0)
                ttq[0] |= 0x02;
            if (offlineFloorLimit == 0)
                ttq[1] |= 0x80;
            if (enableMobileDeviceCvm)
                ttq[2] |= 0x40;
            return B2Utilities.HexArrayToString(ttq, 0, ttq.Length);
        }
    }
}
