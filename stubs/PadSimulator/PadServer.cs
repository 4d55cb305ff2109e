/*
 * Stand-in for the Modularity MP3 pad: serves the pad's framed JSON-RPC protocol over TCP on
 * 127.0.0.1, keeps the pad's state (prompt, menu, transaction, card presented, inserted, removed)
 * and what it is given, and acts as the customer that a JSON script describes. Written from what
 * the driver sends and expects, with its own framing and CRC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PadSimulator
{
    public class PadServer
    {
        /// <summary>
        /// A request that the pad refuses: answered with a JSON-RPC error.
        /// </summary>
        private class Refused : Exception
        {
            public string Code { get; private set; }

            public Refused(string code, string message) : base(message)
            {
                Code = code;
            }
        }

        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly Dictionary<string, object> _script;
        private readonly TextWriter _log;
        private readonly object _lock = new object();
        private TcpListener _listener;
        private TcpClient _client;

        // Status
        private string _terminal = "idle";
        private string _transaction = "idle";
        private string _ui = "idle";
        private int _lastError;
        private string _errorDevice = "";
        private bool _msrSwiped;
        private bool _contactInserted;
        private bool _contactlessInField;

        // What the customer does, counted in status requests
        private int _presentPolls;
        private int _promptPolls;
        private int _removePolls;
        private bool _cardPresented;
        private bool _chipPending;
        private bool _errorReported;
        private bool _removing;
        private string _entry;
        private List<string> _promptKeys = new List<string>();
        private int _menuEntries;
        private string _userInput = "";
        private string _menuSelection = "";
        private Dictionary<string, string> _given = new Dictionary<string, string>();
        private Dictionary<string, string> _enabled = new Dictionary<string, string>();
        private Dictionary<string, string> _computed = new Dictionary<string, string>();
        private MemoryStream _download;

        public int Port { get; private set; }
        public Dictionary<string, object> Aids { get; } = new Dictionary<string, object>();
        public Dictionary<string, object> ContactlessAids { get; } = new Dictionary<string, object>();
        public Dictionary<string, object> CaKeys { get; } = new Dictionary<string, object>();
        public Dictionary<string, string> TerminalParameters { get; } = new Dictionary<string, string>();
        public Dictionary<string, Dictionary<string, string>> ContactlessTerminalParameters { get; } = new Dictionary<string, Dictionary<string, string>>();
        public List<string> Methods { get; } = new List<string>();
        public List<string> Screen { get; private set; } = new List<string>();
        public string Locale { get; private set; }
        public string DateTimeText { get; private set; }

        public PadServer(string scriptJson, TextWriter log)
        {
            _script = string.IsNullOrEmpty(scriptJson) ? new Dictionary<string, object>()
                : (Dictionary<string, object>)_json.DeserializeObject(scriptJson);
            _log = log;
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the port given, or at a free one for 0, and serves one
        /// connection at a time in the background.
        /// </summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            if (_client != null) _client.Close();
        }

        #region Framing

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    using (_client = _listener.AcceptTcpClient())
                    {
                        try
                        {
                            Serve(_client.GetStream());
                        }
                        catch (IOException) { }
                        catch (ObjectDisposedException) { }
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(Stream stream)
        {
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return;
                if (b != 0x02)
                    continue;

                byte[] lengthBytes = ReadExactly(stream, 2);
                int length = lengthBytes[0] << 8 | lengthBytes[1];
                byte[] rest = ReadExactly(stream, length + 3);
                byte[] checkedBytes = lengthBytes.Concat(rest.Take(length)).ToArray();
                int crc = Crc16(checkedBytes);
                string reply;
                if (rest[length] != crc >> 8 || rest[length + 1] != (crc & 0xFF) || rest[length + 2] != 0x03)
                {
                    _log.WriteLine("<- frame with a wrong CRC or end");
                    reply = _json.Serialize(ErrorReply(null, "-32700", "Frame check failed"));
                }
                else
                {
                    lock (_lock)
                        reply = Handle(Encoding.UTF8.GetString(rest, 0, length));
                }
                _log.WriteLine("-> " + reply);
                byte[] frame = Frame(Encoding.UTF8.GetBytes(reply));
                stream.Write(frame, 0, frame.Length);
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                if (read <= 0)
                    throw new IOException("connection closed inside a frame");
                done += read;
            }
            return buffer;
        }

        /// <summary>
        /// STX, length (high byte first), the JSON, CRC-16 of length and JSON (high first), ETX.
        /// </summary>
        public static byte[] Frame(byte[] json)
        {
            List<byte> frame = new List<byte> { 0x02, (byte)(json.Length >> 8), (byte)json.Length };
            frame.AddRange(json);
            int crc = Crc16(frame.Skip(1).ToArray());
            frame.Add((byte)(crc >> 8));
            frame.Add((byte)crc);
            frame.Add(0x03);
            return frame.ToArray();
        }

        /// <summary>
        /// CRC-16 with the reflected polynomial 0xA001, starting from 0, bit by bit.
        /// </summary>
        public static int Crc16(byte[] data)
        {
            int crc = 0;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        private static Dictionary<string, object> ErrorReply(object id, string code, string message)
        {
            return new Dictionary<string, object> {
                { "jsonrpc", "2.0" }, { "id", id },
                { "error", new Dictionary<string, object> { { "code", code }, { "message", message } } } };
        }

        private string Handle(string requestJson)
        {
            object id = null;
            try
            {
                var request = _json.DeserializeObject(requestJson) as Dictionary<string, object>;
                if (request == null)
                    throw new Refused("-32600", "Invalid request");
                request.TryGetValue("id", out id);
                string method = request.ContainsKey("method") ? request["method"] as string : null;
                object[] parameters = request.ContainsKey("params") ? request["params"] as object[] : new object[0];
                _log.WriteLine("<- " + method + " id=" + id + " params=" + _json.Serialize(parameters));
                Methods.Add(method);
                if (parameters == null)
                    throw new Refused("-32602", "Invalid params");

                object result = Answer(method, parameters);
                return _json.Serialize(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id }, { "result", result } });
            }
            catch (Refused e)
            {
                return _json.Serialize(ErrorReply(id, e.Code, e.Message));
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidCastException || e is IndexOutOfRangeException
                || e is KeyNotFoundException || e is FormatException || e is NullReferenceException || e is InvalidOperationException)
            {
                return _json.Serialize(ErrorReply(id, "-32602", "Invalid params: " + e.Message));
            }
        }

        #endregion

        #region Methods

        private object Answer(string method, object[] p)
        {
            switch (method)
            {
                case "getVersion":
                    return new Dictionary<string, string> { { "major", ScriptText("major", "1") }, { "minor", ScriptText("minor", "0") } };
                case "getInfo":
                    return new Dictionary<string, string> {
                        { "vendor", ScriptText("vendor", "Modularity") }, { "model", ScriptText("model", "MP3") }, { "serial", ScriptText("serial", "MP3-000001") } };
                case "reset":
                case "beep":
                    return "ok";
                case "setDateTime":
                    DateTime when;
                    if (!DateTime.TryParse((string)p[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when))
                        throw new Refused("-32602", "Invalid date and time");
                    DateTimeText = (string)p[0];
                    return "ok";
                case "setLocale":
                    Locale = (string)p[0];
                    return "ok";
                case "clearAID":
                    Aids.Clear();
                    return "ok";
                case "clearContactlessAID":
                    ContactlessAids.Clear();
                    return "ok";
                case "clearCAKey":
                    CaKeys.Clear();
                    return "ok";
                case "updateAID":
                    foreach (var item in Items(p))
                        Keep("AID", Aids, (string)item["id"], item["appParams"]);
                    return "ok";
                case "updateContactlessAID":
                    foreach (var item in Items(p))
                        Keep("contactless AID", ContactlessAids, (string)item["id"], item["appParams"]);
                    return "ok";
                case "updateCAKey":
                    foreach (var item in Items(p))
                        Keep("CA key", CaKeys, (string)item["rid"] + "/" + (string)((Dictionary<string, object>)item["ca"])["index"], item["ca"]);
                    return "ok";
                case "setTerminalParameter":
                    foreach (var pair in Pairs(p))
                        Keep("terminal parameter", TerminalParameters, pair.Key, pair.Value);
                    return "ok";
                case "setContactlessTerminalParameter":
                    foreach (var item in Items(p))
                    {
                        string type = (string)item["type"];
                        if (!ContactlessTerminalParameters.ContainsKey(type))
                            ContactlessTerminalParameters[type] = new Dictionary<string, string>();
                        foreach (var pair in item.Where(x => x.Key != "type"))
                            Keep(type + " terminal parameter", ContactlessTerminalParameters[type], pair.Key, (string)pair.Value);
                    }
                    return "ok";
                case "displayMessage":
                    Show(((object[])p[0]).Cast<string>());
                    return "ok";
                case "clearScreen":
                    EndPrompt();
                    Show(new string[0]);
                    return "ok";
                case "displayPrompt":
                    var prompt = (Dictionary<string, object>)p[0];
                    Show(((object[])prompt["messages"]).Cast<string>());
                    _promptKeys = ((object[])prompt["keys"]).Cast<string>().ToList();
                    StartPrompt("idle");
                    return "ok";
                case "displayMenu":
                    var menu = (Dictionary<string, object>)p[0];
                    var entries = ((object[])menu["entries"]).Cast<string>().ToList();
                    Show(new[] { (string)menu["title"] }.Concat(entries));
                    _menuEntries = entries.Count;
                    StartPrompt("menu");
                    return "ok";
                case "getUserInput":
                    return _userInput;
                case "getMenuSelection":
                    return _menuSelection;
                case "getStatus":
                    Poll();
                    return Status();
                case "startTransaction":
                    return StartTransaction(Pairs(p));
                case "getTransactionData":
                    return ((object[])p[0]).Cast<string>().Select(Lookup).ToList();
                case "doTransaction":
                    if (_transaction != "read")
                        throw new Refused("-32000", "No card read");
                    var decision = Pairs(p);
                    string cryptogram = CardText("cryptogram") ?? "ARQC";
                    _computed["9F27"] = decision["terminalDecision"] == "AAC" ? "00" : cryptogram == "TC" ? "40" : cryptogram == "AAC" ? "00" : "80";
                    _given["95"] = decision["95"];
                    _transaction = "do";
                    _terminal = "transaction";
                    return "ok";
                case "endTransaction":
                    if (_transaction != "do")
                        throw new Refused("-32000", "No transaction to end");
                    var outcome = Pairs(p);
                    if (outcome.ContainsKey("authorizationResponseCode"))
                    {
                        string code = outcome["authorizationResponseCode"];
                        _computed["8A"] = code;
                        _computed["9F27"] = code == "00" || code == "3030" ? "40" : "00";
                    }
                    else if (outcome.ContainsKey("onlineResponseFailure"))
                        _computed["9F27"] = "00";
                    _transaction = "end";
                    return "ok";
                case "cancelTransaction":
                    _transaction = "idle";
                    _terminal = "idle";
                    _msrSwiped = false;
                    _contactlessInField = false;
                    _lastError = 0;
                    _errorDevice = "";
                    _chipPending = false;
                    if (_contactInserted && !_removing)
                    {
                        _removing = true;
                        _removePolls = 0;
                    }
                    return "ok";
                case "startStream":
                    _download = new MemoryStream();
                    return "ok";
                case "appendStream":
                    if (_download == null)
                        throw new Refused("-32000", "No stream started");
                    byte[] block = Convert.FromBase64String((string)p[0]);
                    _download.Write(block, 0, block.Length);
                    return "ok";
                case "endStream":
                    byte[] image = _download == null ? new byte[0] : _download.ToArray();
                    _download = null;
                    string target = ScriptText("downloadTo", null);
                    if (target != null)
                        File.WriteAllBytes(target, image);
                    _log.WriteLine("downloaded " + image.Length + " bytes" + (target != null ? " to " + target : ""));
                    return "ok";
                default:
                    throw new Refused("-32601", "Method not found");
            }
        }

        private object StartTransaction(Dictionary<string, string> start)
        {
            _given = new Dictionary<string, string> {
                { "9F02", long.Parse(start["amount"], CultureInfo.InvariantCulture).ToString("D12", CultureInfo.InvariantCulture) },
                { "5F2A", int.Parse(start["currencyCode"], CultureInfo.InvariantCulture).ToString("D4", CultureInfo.InvariantCulture) },
                { "5F36", start["5F36"] },
                { "9C", start["9C"] },
                { "9A", DateTime.Today.ToString("yyMMdd", CultureInfo.InvariantCulture) } };
            _enabled = new Dictionary<string, string> {
                { "swipe", start["useMSR"] }, { "insert", start["useContact"] }, { "tap", start["useContactless"] } };
            if (start.ContainsKey("9F03"))
                _given["9F03"] = start["9F03"];
            _computed.Clear();
            _terminal = "transaction";
            _transaction = "wait";
            _lastError = 0;
            _errorDevice = "";
            _msrSwiped = false;
            _contactlessInField = false;
            _cardPresented = false;
            _chipPending = false;
            _entry = null;
            _presentPolls = 0;
            return "ok";
        }

        #endregion

        #region State

        private void StartPrompt(string ui)
        {
            _terminal = "prompt";
            _ui = ui;
            _promptPolls = 0;
            _userInput = "";
            _menuSelection = "";
        }

        private void EndPrompt()
        {
            _terminal = _transaction != "idle" ? "transaction" : "idle";
            _ui = "idle";
        }

        /// <summary>
        /// One status request passes: the customer takes out, presents or answers when the script's
        /// number of polls has passed.
        /// </summary>
        private void Poll()
        {
            int polls = int.Parse(ScriptText("polls", "2"), CultureInfo.InvariantCulture);

            if (_removing && ++_removePolls >= polls)
            {
                _contactInserted = false;
                _removing = false;
            }

            if (_chipPending)
            {
                _chipPending = false;
                _transaction = "read";
            }
            else if (_transaction == "wait" && !_cardPresented && CardEnabled() && ++_presentPolls >= polls)
                PresentCard();

            if (_terminal == "prompt" && ++_promptPolls >= polls)
            {
                if (_ui == "menu")
                {
                    string pick = ScriptText("menu", null);
                    int index;
                    if (pick == "cancel" || (int.TryParse(pick, out index) && index >= 0 && index < _menuEntries))
                    {
                        _menuSelection = pick;
                        EndPrompt();
                    }
                }
                else
                {
                    string key = ScriptText("key", null);
                    if (key != null && _promptKeys.Contains(key))
                    {
                        _userInput = key;
                        EndPrompt();
                    }
                }
            }
        }

        private bool CardEnabled()
        {
            string enabled;
            return _enabled.TryGetValue(CardText("entry") ?? "", out enabled) && enabled == "true";
        }

        private void PresentCard()
        {
            _cardPresented = true;
            string entry = CardText("entry");
            string error = CardText("lastError");
            if (error != null && !_errorReported)
            {
                _errorReported = true;
                _lastError = int.Parse(error, CultureInfo.InvariantCulture);
                _errorDevice = CardText("errorDevice") ?? "";
                _contactInserted = entry == "insert";
                _log.WriteLine("card presented by " + entry + ": error " + error);
                return;
            }

            _entry = entry;
            _log.WriteLine("card presented by " + entry);
            if (entry == "swipe")
            {
                _msrSwiped = true;
                _transaction = "read";
            }
            else if (entry == "tap")
            {
                _contactlessInField = true;
                _transaction = "read";
            }
            else
            {
                _contactInserted = true;
                _chipPending = true;
            }
        }

        private List<Dictionary<string, string>> Status()
        {
            return new List<Dictionary<string, string>> {
                new Dictionary<string, string> { { "terminal", _terminal } },
                new Dictionary<string, string> { { "transaction", _transaction } },
                new Dictionary<string, string> { { "ui", _ui } },
                new Dictionary<string, string> { { "lastError", _lastError.ToString(CultureInfo.InvariantCulture) } },
                new Dictionary<string, string> { { "msrSwiped", _msrSwiped ? "true" : "false" } },
                new Dictionary<string, string> { { "contactInserted", _contactInserted ? "true" : "false" } },
                new Dictionary<string, string> { { "contactlessInField", _contactlessInField ? "true" : "false" } },
                new Dictionary<string, string> { { "errorDevice", _errorDevice } } };
        }

        /// <summary>
        /// A transaction value: what the pad worked out, the card's data, the entry mode, what the
        /// pad was given, then its terminal parameters.
        /// </summary>
        private string Lookup(string name)
        {
            string value;
            if (_computed.TryGetValue(name, out value))
                return value;
            var tags = CardTags();
            if (_entry != null && tags.ContainsKey(name))
                return Convert.ToString(tags[name], CultureInfo.InvariantCulture);
            if (name == "9F39" && _entry != null)
                return _entry == "swipe" ? "90" : _entry == "insert" ? "05" : "07";
            if (_given.TryGetValue(name, out value))
                return value;
            if (TerminalParameters.TryGetValue(name, out value))
                return value;
            return "";
        }

        private void Show(IEnumerable<string> lines)
        {
            Screen = lines.ToList();
            _log.WriteLine("screen: " + string.Join(" | ", Screen));
        }

        private void Keep<T>(string what, Dictionary<string, T> store, string key, T value)
        {
            store[key] = value;
            _log.WriteLine("kept " + what + " " + key + ": " + _json.Serialize(value));
        }

        #endregion

        #region Params and script

        private static IEnumerable<Dictionary<string, object>> Items(object[] p)
        {
            return ((object[])p[0]).Cast<Dictionary<string, object>>();
        }

        /// <summary>
        /// The one-member objects of params' inner list, as one set of pairs.
        /// </summary>
        private static Dictionary<string, string> Pairs(object[] p)
        {
            var pairs = new Dictionary<string, string>();
            foreach (var item in Items(p))
                foreach (var pair in item)
                    pairs[pair.Key] = (string)pair.Value;
            return pairs;
        }

        private string ScriptText(string name, string fallback)
        {
            object value;
            return _script.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : fallback;
        }

        private Dictionary<string, object> Card()
        {
            object card;
            return _script.TryGetValue("card", out card) ? card as Dictionary<string, object> : null;
        }

        private string CardText(string name)
        {
            object value;
            var card = Card();
            return card != null && card.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        private Dictionary<string, object> CardTags()
        {
            object tags;
            var card = Card();
            return card != null && card.TryGetValue("tags", out tags) ? (Dictionary<string, object>)tags : new Dictionary<string, object>();
        }

        #endregion
    }
}
