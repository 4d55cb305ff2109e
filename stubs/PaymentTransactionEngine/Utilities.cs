/*
 * Stand-in for the payment transaction engine that loads PIN pad drivers: the engine's helpers
 * for hex strings, card data masking, currency exponents and driver settings files.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace TELNOVO.PaymentTransactionEngine
{
    public static class B2Utilities
    {
        public static byte[] StringToHexArray(string hex)
        {
            if (hex == null)
                return new byte[0];
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return result;
        }

        public static string HexArrayToString(byte[] data, int offset, int length)
        {
            StringBuilder hex = new StringBuilder(length * 2);
            for (int i = offset; i < offset + length; i++)
                hex.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
            return hex.ToString();
        }
    }

    /// <summary>
    /// Masks a card number for the log, keeping only its first six and last four digits.
    /// </summary>
    public static class PciDss
    {
        private static readonly Regex _panPattern = new Regex(@"\d{10,19}");

        public static string MaskPan(string pan)
        {
            if (pan == null || pan.Length <= 10)
                return pan;
            return pan.Substring(0, 6) + new string('*', pan.Length - 10) + pan.Substring(pan.Length - 4);
        }

        public static string MaskTrack1(string track1)
        {
            return MaskFirstPan(track1);
        }

        public static string MaskTrack2(string track2)
        {
            return MaskFirstPan(track2);
        }

        private static string MaskFirstPan(string track)
        {
            if (track == null)
                return null;
            return _panPattern.Replace(track, m => MaskPan(m.Value), 1);
        }
    }

    public static class LanguageUtils
    {
        private static readonly int[] _noDecimalCurrencies = { 108, 152, 262, 324, 352, 392, 410, 548, 600, 646, 704, 800, 950, 952, 953 };
        private static readonly int[] _threeDecimalCurrencies = { 48, 368, 400, 414, 434, 512, 788 };

        /// <summary>
        /// The ISO 4217 minor unit of a numeric currency code.
        /// </summary>
        public static int GetCurrencyDecimalPlaces(int currencyCode)
        {
            if (Array.IndexOf(_noDecimalCurrencies, currencyCode) >= 0)
                return 0;
            if (Array.IndexOf(_threeDecimalCurrencies, currencyCode) >= 0)
                return 3;
            return 2;
        }
    }

    /// <summary>
    /// A driver's settings, kept in an XML file that XmlSerializer reads and writes.
    /// </summary>
    public class DriverSettings<T> where T : class
    {
        private string _fileName;

        public T DriverProperties { get; set; }

        public bool Open(string fileName)
        {
            _fileName = fileName;
            try
            {
                using (FileStream stream = File.OpenRead(fileName))
                    DriverProperties = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Save()
        {
            using (FileStream stream = File.Create(_fileName))
                new XmlSerializer(typeof(T)).Serialize(stream, DriverProperties);
        }
    }
}
