/*
 * Checks ModularityMP3JsonProtocol without a pad: its CRC-16 over a slice of a buffer, the JSON
 * its request classes produce for each shape of params, and how FromJson reads a result or an
 * error.
 */
using System.Collections.Generic;
using System.Text;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.Modularity;
using Xunit;

namespace ModularityMP3.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void Crc16MatchesKnownValues()
        {
            // An empty range gives 0, and the single byte 0x01 gives 0xC0C1, as CRC-16/ARC does
            // with initial value 0. The leading x with offset 1 below checks that the offset is
            // honoured.
            Assert.Equal(0, ModularityMP3JsonProtocol.CalculateCRC16(new byte[0], 0, 0));
            Assert.Equal(0xC0C1, ModularityMP3JsonProtocol.CalculateCRC16(new byte[] { 0x01 }, 0, 1));
            // CRC-16/ARC check value of "123456789"
            Assert.Equal(0xBB3D, ModularityMP3JsonProtocol.CalculateCRC16(Encoding.ASCII.GetBytes("x123456789"), 1, 9));
        }

        [Fact]
        public void ParamsListsTakeTheirJsonForms()
        {
            // Each params shape serializes differently inside an outer array. A list of key-value
            // pairs becomes one single-key object per pair, a dictionary becomes one object with
            // all its keys, and strings become a plain array. The constructor's argument appears
            // as id.
            var terminal = new ModularityMP3JsonProtocol.SetTerminalParameterRequest(7);
            terminal.@params = new List<List<KeyValuePair<string, string>>> {
                new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("9F33", "E0F8C8"), new KeyValuePair<string, string>("9F35", "22") } };
            string json = Encoding.UTF8.GetString(ModularityMP3JsonProtocol.ToJson(terminal));
            Assert.Contains("\"params\":[[{\"9F33\":\"E0F8C8\"},{\"9F35\":\"22\"}]]", json);
            Assert.Contains("\"jsonrpc\":\"2.0\"", json);
            Assert.Contains("\"method\":\"setTerminalParameter\"", json);
            Assert.Contains("\"id\":7", json);

            var contactless = new ModularityMP3JsonProtocol.SetContactlessTerminalParameterRequest(8);
            contactless.@params = new List<List<Dictionary<string, string>>> {
                new List<Dictionary<string, string>> { new Dictionary<string, string> { { "9F33", "E0" }, { "type", "visa" } } } };
            Assert.Contains("\"params\":[[{\"9F33\":\"E0\",\"type\":\"visa\"}]]", Encoding.UTF8.GetString(ModularityMP3JsonProtocol.ToJson(contactless)));

            var message = new ModularityMP3JsonProtocol.DisplayMessageRequest(9);
            message.@params = new List<List<string>> { new List<string> { "a", "b" } };
            Assert.Contains("\"params\":[[\"a\",\"b\"]]", Encoding.UTF8.GetString(ModularityMP3JsonProtocol.ToJson(message)));
        }

        [Fact]
        public void FromJsonReadsResultAndError()
        {
            // A missing error member reads as null, and result is read as a map from name to
            // value.
            var reply = ModularityMP3JsonProtocol.FromJson<ModularityMP3JsonProtocol.GetInfoResponse>(
                Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":3,\"result\":{\"serial\":\"123\"}}"));
            Assert.Equal(3, reply.id);
            Assert.Null(reply.error);
            Assert.Equal("123", reply.result["serial"]);

            // A JSON null id reads as null, so id is nullable. The error code is kept as a string,
            // here -32601, the JSON-RPC code for an unknown method.
            var failed = ModularityMP3JsonProtocol.FromJson<ModularityMP3JsonProtocol.ResponseBase>(
                Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":null,\"error\":{\"code\":\"-32601\",\"message\":\"no such method\"}}"));
            Assert.Null(failed.id);
            Assert.Equal("-32601", failed.error.code);
            Assert.Equal("no such method", failed.error.message);
        }
    }
}
