/*
 * Stand-in for the payment transaction engine that loads PIN pad drivers: the engine's
 * configuration, as read from its XML file with XmlSerializer.
 */
using System.Collections.Generic;

namespace TELNOVO.PaymentTransactionEngine
{
    public class PTxCoreConfig
    {
        public class PINPadConfig
        {
            public PTxCore.DeviceConnectionType ConnectionType { get; set; }
            public string SerialCommPort { get; set; }
            public string IPAddress { get; set; }
            public int IPPort { get; set; }
        }

        public class MerchantConfig
        {
            public PTxCore.Language Language { get; set; }
            public int CountryCode { get; set; }
            public int CurrencyCode { get; set; }
        }

        public class EMVConfig
        {
            public bool EnableEMV { get; set; }
            public string TerminalCapabilities { get; set; }
            public string AddTerminalCapabilities { get; set; }
            public string TerminalType { get; set; }
            public bool EnableBrandNotPresentFallback { get; set; }
            public List<PTxCoreConfigAid> SupportedAIDs { get; set; } = new List<PTxCoreConfigAid>();
        }

        public class ContactlessConfig
        {
            public bool EnableContactless { get; set; }
            public string TerminalCapabilities { get; set; }
            public string AddTerminalCapabilities { get; set; }
            public List<PTxCoreConfigContactlessAid> SupportedAIDs { get; set; } = new List<PTxCoreConfigContactlessAid>();
        }

        /// <summary>
        /// Entry timeouts in seconds.
        /// </summary>
        public class TerminalConfig
        {
            public int StandardEntryTimeout { get; set; }
            public int CardEntryTimeout { get; set; }
        }

        public PINPadConfig PINPad { get; set; } = new PINPadConfig();
        public MerchantConfig Merchant { get; set; } = new MerchantConfig();
        public EMVConfig EMV { get; set; } = new EMVConfig();
        public ContactlessConfig Contactless { get; set; } = new ContactlessConfig();
        public List<PTxCoreConfigCaKey> CAKeys { get; set; } = new List<PTxCoreConfigCaKey>();
        public TerminalConfig Terminal { get; set; } = new TerminalConfig();
    }

    public class PTxCoreConfigAid
    {
        public string AID { get; set; }
        public string Name { get; set; }
        public bool EnablePartialSelection { get; set; }
        public string AppVersion { get; set; }
        public int TargetPercentage { get; set; }
        public int MaxTargetPercentage { get; set; }
        public int FloorLimit { get; set; }
        public string TACDefault { get; set; }
        public string TACDenial { get; set; }
        public string TACOnline { get; set; }
        public string DefaultTDOL { get; set; }
        public string DefaultDDOL { get; set; }
    }

    public class PTxCoreConfigContactlessAid
    {
        public string AID { get; set; }
        public string Name { get; set; }
        public string AppVersion { get; set; } = "";
        public int ContactlessTransactionLimit { get; set; }
        public int CvmRequiredLimit { get; set; }
        public int OfflineFloorLimit { get; set; }
        public string TACDefault { get; set; }
        public string TACDenial { get; set; }
        public string TACOnline { get; set; }
        public bool EnableMobileDeviceCvm { get; set; }
        public int MobileDeviceContactlessTransactionLimit { get; set; }
    }

    /// <summary>
    /// A CA public key; ExpiryDate is YYMMDD.
    /// </summary>
    public class PTxCoreConfigCaKey
    {
        public string RID { get; set; }
        public string Index { get; set; }
        public string Modulus { get; set; }
        public string Exponent { get; set; }
        public string Hash { get; set; }
        public string ExpiryDate { get; set; }
    }
}
