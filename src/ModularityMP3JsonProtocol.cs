/*
 * Defines the JSON-RPC 2.0 messages exchanged with the pad and the helpers that encode them. Each
 * request constructor sets jsonrpc, method and id and leaves params to the caller. ToJson turns a
 * request into UTF-8 bytes, and FromJson decodes reply bytes into the response class the caller
 * names. Property names are lowercase and params is declared as @params so the serialized names
 * match the protocol fields. CalculateCRC16 checksums a byte range using a table built once when
 * the type loads.
 */
using System.Text;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.Modularity
{
    class ModularityMP3JsonProtocol
    {
        #region JSON Translation

        /// <summary>
        /// Makes a KeyValuePair&lt;string,string&gt; serialize as a one-member object instead of
        /// the default {"Key":...,"Value":...}; the pair ("amount","100") becomes {"amount":"100"}.
        /// Decoding is refused, so it serves only outgoing messages.
        /// </summary>
        private class KvpJavaScriptConverter : JavaScriptConverter
        {
            public override IEnumerable<System.Type> SupportedTypes
            {
                get
                {
                    List<System.Type> types = new List<System.Type>();
                    types.Add(typeof(KeyValuePair<string, string>));
                    return types;
                }
            }

            public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
            {
                KeyValuePair<string,string> kvp = (KeyValuePair<string,string>) obj;
                Dictionary<string, object> result = new Dictionary<string, object>();
                result.Add(kvp.Key, kvp.Value);
                return result;
            }
            public override object Deserialize(IDictionary<string, object> dictionary, System.Type type,
                JavaScriptSerializer serializer)
            {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Written into every request by the RequestBase constructor.
        /// </summary>
        internal const string jsonrpcVersion = "2.0";

        internal static byte[] ToJson(object jsonObj)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();

            // The converter is needed for requests whose params lists hold KeyValuePair items; a
            // new serializer is built on every call.
            jss.RegisterConverters(new JavaScriptConverter[] { new KvpJavaScriptConverter() });
            return Encoding.UTF8.GetBytes(jss.Serialize(jsonObj));
        }

        /// <summary>
        /// Decodes without the pair converter, so response classes use dictionaries rather than
        /// KeyValuePair; malformed JSON makes JavaScriptSerializer throw.
        /// </summary>
        internal static T FromJson<T>(byte[] jsonBuffer) where T : class
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            return jss.Deserialize<T>(Encoding.UTF8.GetString(jsonBuffer));
        }

        #endregion

        #region Request Definitions

        /// <summary>
        /// The constructor fixes jsonrpc and the method name; id is whatever the caller passes, so
        /// a reply can be matched to its request.
        /// </summary>
        internal class RequestBase
        {
            public string jsonrpc { get; set; }
            public string method { get; set; }
            public int id { get; set; }

            public RequestBase(string method, int id)
            {
                jsonrpc = jsonrpcVersion;
                this.method = method;
                this.id = id;
            }
        }

        internal class DisplayPromptRequest : RequestBase
        {
            public class promptItem
            {
                public List<string> messages { get; set; }
                public List<string> keys { get; set; }
            }

            /// <summary>
            /// Serialized as "params", an array of prompt objects, each holding message and key
            /// lists.
            /// </summary>
            public List<promptItem> @params { get; set; }

            public DisplayPromptRequest(int id) : base("displayPrompt", id) { }
        }

        internal class DisplayMessageRequest : RequestBase
        {
            /// <summary>
            /// A list inside a list gives params as an array containing arrays of strings, such as
            /// [["a","b"]].
            /// </summary>
            public List<List<string>> @params { get; set; }

            public DisplayMessageRequest(int id) : base("displayMessage", id) { }
        }

        internal class SetDateTimeRequest : RequestBase
        {
            public List<string> @params { get; set; }

            public SetDateTimeRequest(int id) : base("setDateTime", id) { }
        }

        internal class UpdateAIDRequest : RequestBase
        {
            public class aidItem
            {
                public string name { get; set; }
                public bool partialSelection { get; set; }
                public string applicationVersion { get; set; }
                public int targetPercentage { get; set; }
                public int maximumTargetPercentage { get; set; }
                public int floorLimit { get; set; }
                public string TACDefault { get; set; }
                public string TACDenial { get; set; }
                public string TACOnline { get; set; }
                public string defaultTDOL { get; set; }
                public string defaultDDOL { get; set; }
            }

            public class UpdateAIDParams
            {
                public string id { get; set; }
                public aidItem appParams { get; set; }
            }

            /// <summary>
            /// Double nesting gives params as an array of arrays of {"id":...,"appParams":{...}}
            /// objects.
            /// </summary>
            public List<List<UpdateAIDParams>> @params { get; set; }

            public UpdateAIDRequest(int id) : base("updateAID", id) { }
        }

        internal class UpdateContactlessAIDRequest : RequestBase
        {
            public class contactlessAidItem
            {
                public string name { get; set; }
                public bool partialSelection { get; set; }
                public int transactionLimit { get; set; }
                public int cvmRequiredLimit { get; set; }
                public int floorLimit { get; set; }
                public string applicationVersion { get; set; }
                public string TACDefault { get; set; }
                public string TACDenial { get; set; }
                public string TACOnline { get; set; }
                public int merchantType { get; set; }
                public bool mobileDeviceCvm { get; set; }
                public int mobileDeviceLimit { get; set; }
            }

            public class UpdateContactlessAIDParams
            {
                public string id { get; set; }
                public contactlessAidItem appParams { get; set; }
            }

            public List<List<UpdateContactlessAIDParams>> @params { get; set; }

            public UpdateContactlessAIDRequest(int id) : base("updateContactlessAID", id) { }
        }

        internal class SetTerminalParameterRequest : RequestBase
        {
            /// <summary>
            /// Each pair in an inner list becomes its own one-member object through the converter,
            /// for example [[{"a":"1"},{"b":"2"}]].
            /// </summary>
            public List<List<KeyValuePair<string,string>>> @params { get; set; }

            public SetTerminalParameterRequest(int id) : base("setTerminalParameter", id) { }
        }

        internal class SetContactlessTerminalParameterRequest : RequestBase
        {
            /// <summary>
            /// Unlike SetTerminalParameterRequest, each inner item is a dictionary, so several keys
            /// share one object: [[{"a":"1","b":"2"}]].
            /// </summary>
            public List<List<Dictionary<string,string>>> @params { get; set; }
            public SetContactlessTerminalParameterRequest(int id) : base("setContactlessTerminalParameter", id) { }
        }

        internal class UpdateCAKeyRequest : RequestBase
        {
            public class caKeyItem
            {
                public string index { get; set; }
                public string modulus { get; set; }
                public string exponent { get; set; }
                public string hash { get; set; }
                public string expiryDate { get; set; }
            }

            public class UpdateCAKeyParams
            {
                public string rid { get; set; }
                public caKeyItem ca { get; set; }
            }

            public List<List<UpdateCAKeyParams>> @params { get; set; }

            public UpdateCAKeyRequest(int id) : base("updateCAKey", id) { }
        }

        internal class GetTransactionDataRequest : RequestBase
        {
            public List<List<string>> @params { get; set; }
            public GetTransactionDataRequest(int id) : base("getTransactionData", id) { }
        }

        internal class StartTransactionRequest : RequestBase
        {
            public List<List<KeyValuePair<string,string>>> @params { get; set; }

            public StartTransactionRequest(int id) : base("startTransaction", id) { }
        }

        internal class DoTransactionRequest : RequestBase
        {
            public List<List<KeyValuePair<string, string>>> @params { get; set; }

            public DoTransactionRequest(int id) : base("doTransaction", id) { }
        }

        internal class EndTransactionRequest : RequestBase
        {
            public List<List<KeyValuePair<string, string>>> @params { get; set; }

            public EndTransactionRequest(int id) : base("endTransaction", id) { }
        }

        internal class StartStreamRequest : RequestBase
        {
            public List<string> @params { get; set; }

            public StartStreamRequest(int id) : base("startStream", id) { }
        }

        internal class AppendStreamRequest : RequestBase
        {
            public List<string> @params { get; set; }

            public AppendStreamRequest(int id) : base("appendStream", id) { }
        }

        #endregion

        #region Response Definitions
        /// <summary>
        /// error stays null when the reply has no error member, and its code is kept as a string.
        /// </summary>
        internal class ResponseBase
        {
            internal class Error
            {
                public string code { get; set; }
                public string message { get; set; }
            }

            public string jsonrpc { get; set; }
            public Error error { get; set; }
            /// <summary>
            /// Nullable so a reply whose id is null or missing still decodes.
            /// </summary>
            public int? id { get; set; }
        }

        internal class GetVersionResponse : ResponseBase
        {
            public Dictionary<string,string> result { get; set; }
        }

        internal class GetInfoResponse : ResponseBase
        {
            public Dictionary<string,string> result { get; set; }
        }

        internal class GetTransactionDataResponse : ResponseBase
        {
            public List<string> result { get; set; }
        }

        internal class GetStatusResponse : ResponseBase
        {
            public List<Dictionary<string, string>> result { get; set; }
        }

        internal class GetUserInputResponse : ResponseBase
        {
            public string result { get; set; }
        }

        internal class GetMenuSelectionResponse : ResponseBase
        {
            public string result { get; set; }
        }

        internal class DisplayPromptResponse : ResponseBase
        {
            public Dictionary<string,string> result { get; set; }
        }
        #endregion

        #region Miscellaneous Request Definitions

        internal class DisplayMenuRequest : RequestBase
        {
            public class DisplayMenuParams
            {
                public string title { get; set; }
                public List<string> entries { get; set; }
            }
            public List<DisplayMenuParams> @params { get; set; }
            public DisplayMenuRequest(int id) : base("displayMenu", id) { }
        }

        internal class SetLocaleRequest : RequestBase
        {
            public List<string> @params { get; set; }

            public SetLocaleRequest(int id) : base("setLocale", id) { }
        }
        #endregion

        #region Common JSON Functions

        /// <summary>
        /// Built once when the type initializes; CalculateCRC16 reads it on every call.
        /// </summary>
        internal static ushort[] _crc16Table = InitCRC16Table();

        /// <summary>
        /// Table-driven reflected CRC-16 starting from 0: each byte is XORed into the low byte of
        /// crc, that low byte picks a table entry, and the entry is XORed with crc shifted right 8.
        /// For the single byte 0x01, op1 is 1 and crc becomes table[1] = 0xC0C1. A length of 0
        /// returns 0, start + length must not pass the end of buffer, and the result fits 16 bits
        /// though returned as int.
        /// </summary>
        internal static int CalculateCRC16(byte[] buffer, int start, int length)
        {
            int i;
            ushort crc = 0;

            for (i = start; i < (start + length); i++)
            {
                byte op1 = unchecked((byte)(crc ^ buffer[i]));
                crc = unchecked((ushort)(crc >> 8 ^ _crc16Table[op1]));
            }
            return crc;
        }

        /// <summary>
        /// Entry i is the CRC of the single byte i processed from a zero register.
        /// </summary>
        internal static ushort[] InitCRC16Table()
        {
            ushort data, accum;
            ushort[] crc_table = new ushort[256];

            for (ushort i = 0; i < crc_table.Length; i++)
            {
                data = 0;
                accum = i;

                // Shifts the index bit by bit, XORing in the reflected polynomial 0xA001 whenever
                // the low bit is set; for i = 1 the first step gives 0xA001 and the remaining
                // seven steps end at 0xC0C1.
                for (byte j = 0; j < 8; j++)
                {
                    if (((data ^ accum) & 0x0001) != 0)
                        data = unchecked((ushort)(data >> 1 ^ 0xa001));
                    else
                        data >>= 1;
                    accum >>= 1;
                }
                crc_table[i] = data;
            }
            return crc_table;
        }

        #endregion

    }
}
