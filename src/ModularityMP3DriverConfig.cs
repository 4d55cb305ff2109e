/*
 * Holds the driver's settings in a form both XmlSerializer and DataContractSerializer can write:
 * the baud rate, defaulting to 115200, and the pad model.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using TELNOVO.PaymentTransactionEngine;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.Modularity
{
    // Driver Configuration Class
    [XmlRoot("ModularityMP3")]
    [DataContract]
    public class ModularityMP3DriverConfig
    {
        private int _baudRate;
        private string _model;

        /// <summary>
        /// Written as an XML attribute carrying the engine version; the empty setter lets XML
        /// reading accept the attribute and discard it, and IgnoreDataMember keeps it out of the
        /// data contract.
        /// </summary>
        [XmlAttribute()]
        [IgnoreDataMember]
        public string PTxCoreVersion
        {
            get { return PTxCoreProperties.Version; }
            set { }
        }

        [XmlElement("BaudRate")]
        [DataMember(Order = 0)]
        public int BaudRate { get => _baudRate; set => _baudRate = value; }

        [XmlElement("Model")]
        [DataMember(Order = 1)]
        public string Model { get => _model; set => _model = value; }

        /// <summary>
        /// Model stays null until set.
        /// </summary>
        public ModularityMP3DriverConfig()
        {
            _baudRate = 115200;
        }

        public override string ToString()
        {
            return "Modularity MP3 PINPad Driver Data";
        }
    }
}
