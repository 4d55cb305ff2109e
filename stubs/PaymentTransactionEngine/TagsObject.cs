/*
 * Stand-in for the payment transaction engine that loads PIN pad drivers: the transaction's data,
 * one value per element. Elements that are EMV tags carry the tag's number as their value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TELNOVO.PaymentTransactionEngine
{
    public class TagsObject
    {
        public enum Element
        {
            // EMV tags, by tag number
            IssuerScript1 = 0x71,
            IssuerScript2 = 0x72,
            ApplicationIdentifier = 0x4F,
            EmvApplicationLabel = 0x50,
            CardTrack2 = 0x57,
            AppPan = 0x5A,
            ApplicationInterchangeProfile = 0x82,
            DedicatedFileName = 0x84,
            AuthorizationResponseCode = 0x8A,
            CaPublicKeyIndex = 0x8F,
            IssuerAuthenticationData = 0x91,
            TerminalVerificationResults = 0x95,
            TransactionDate = 0x9A,
            TransactionStatusInformation = 0x9B,
            TransactionType = 0x9C,
            EmvCardholderName = 0x5F20,
            ApplicationExpirationDate = 0x5F24,
            ApplicationEffectiveDate = 0x5F25,
            IssuerCountryCode = 0x5F28,
            TransactionCurrencyCode = 0x5F2A,
            PanSequenceNumber = 0x5F34,
            TransactionCurrencyExponent = 0x5F36,
            AmountAuthorized = 0x9F02,
            AmountOther = 0x9F03,
            TerminalApplicationIdentifier = 0x9F06,
            ApplicationUsageControl = 0x9F07,
            ApplicationVersionNumberCard = 0x9F08,
            ApplicationVersionNumber = 0x9F09,
            IssuerActionCodeDefault = 0x9F0D,
            IssuerActionCodeDenial = 0x9F0E,
            IssuerActionCodeOnline = 0x9F0F,
            IssuerApplicationData = 0x9F10,
            CodePage = 0x9F11,
            ApplicationPreferredName = 0x9F12,
            PinTryCount = 0x9F17,
            TerminalCountryCode = 0x9F1A,
            TerminalRiskManagementData = 0x9F1D,
            InterfaceDeviceSerialNumber = 0x9F1E,
            ApplicationCryptogram = 0x9F26,
            CryptogramInformationData = 0x9F27,
            TerminalCapabilities = 0x9F33,
            CvmResults = 0x9F34,
            TerminalType = 0x9F35,
            ApplicationTransactionCounter = 0x9F36,
            UnpredictableNumber = 0x9F37,
            PosEntryMode = 0x9F39,
            TransactionSequenceCounter = 0x9F41,
            CurcyCodeAppPermitted = 0x9F42,
            IssuerScriptResults = 0x9F5B,
            TerminalTransactionQualifiers = 0x9F66,
            CardTransactionQualifiers = 0x9F6C,
            ThirdPartyData = 0x9F6E,
            AuthorizationResponseCryptogram = 0x9F71,
            IssuerProprietaryCardData = 0x9F7C,

            // The engine's own elements
            InputAmount = 0x10000,
            CashbackAmount,
            TxnType,
            AccountType,
            AuthorizationResult,
            CardEntryMode,
            CardEntryMethod,
            CardReadStatus,
            FallbackMethod,
            CardTrack1,
            AccountNumber,
            CardholderName,
            ExpirationDate,
            ServiceCode,
            SerialNumber,
            BoardFirmwareVersion,
            EmvForceOnline,
            EmvExtendSelection,
            EmvFallbackAllowed,
            EmvSkimmingDetectionEnabled,
            EmvInformationReadingEnabled,
        }

        public class TagItem
        {
            public Element Tag { get; private set; }
            public string Value { get; private set; }

            public TagItem(Element tag, string value)
            {
                Tag = tag;
                Value = value;
            }

            public string ToExtendedString()
            {
                return String.Format(CultureInfo.InvariantCulture, "Tag {0:X} {1}: {2}", (int)Tag, Tag, Value);
            }
        }

        private readonly Dictionary<Element, string> _values = new Dictionary<Element, string>();

        public void SetStringValue(Element element, string value)
        {
            _values[element] = value;
        }

        public void SetStringValue(int tag, string value)
        {
            SetStringValue((Element)tag, value);
        }

        public void SetIntValue(Element element, int value)
        {
            SetStringValue(element, value.ToString(CultureInfo.InvariantCulture));
        }

        public string GetStringValue(Element element)
        {
            string value;
            return _values.TryGetValue(element, out value) && value != null ? value : "";
        }

        public int GetIntValue(Element element)
        {
            int value;
            return int.TryParse(GetStringValue(element), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public bool GetBoolValue(Element element)
        {
            bool value;
            return bool.TryParse(GetStringValue(element), out value) && value;
        }
    }

    public static class TagsObjectExtensions
    {
        /// <summary>
        /// The label put before a value in the log: the name, with the tag number for EMV tags.
        /// </summary>
        public static string TagLabel(TagsObject.Element element)
        {
            if ((int)element > 0xFFFF)
                return element + ": ";
            return String.Format(CultureInfo.InvariantCulture, "{0} ({1:X}): ", element, (int)element);
        }

        public static string TagLabel(int tag)
        {
            return TagLabel((TagsObject.Element)tag);
        }
    }
}
