/*
 * Builds the driver the way the engine does, once per test. It makes a fresh drivers folder
 * holding the settings file, an Ethernet config pointing at a PadServer on a loopback port, and a
 * TagsObject shared with the driver. Handlers copy the driver's log and trace events into lists.
 * Start creates and starts the scripted pad first; the constructor then sets up folder, config and
 * driver, and opens the driver unless asked not to. Dispose closes the driver before stopping the
 * pad. FakePad is a smaller raw TCP pad that replies to each request with parts chosen by its id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PadSimulator;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.Modularity;

namespace ModularityMP3.Tests
{
    internal static class TestFolder
    {
        /// <summary>
        /// A new drivers folder holding the shipped settings file, made the engine's DriversFolder.
        /// </summary>
        internal static string WithSettings()
        {
            // A GUID in the name gives each session its own folder, so what one session leaves
            // there is not seen by the next.
            string folder = Path.Combine(Path.GetTempPath(), "mp3-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The settings file has to sit next to the test assembly; File.Copy throws if it is
            // missing.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ModularityMP3.xml"), Path.Combine(folder, "ModularityMP3.xml"));
            // DriversFolder is a static setting, so the last session created decides which folder
            // the driver uses.
            PTxCoreProperties.DriversFolder = folder;
            return folder;
        }
    }

    /// <summary>
    /// The driver joined as the engine joins it: an engine config, a TagsObject and the driver
    /// through IPINPad, over Ethernet to a pad on a free loopback port.
    /// </summary>
    internal sealed class PadSession : IDisposable
    {
        /// <summary>
        /// The test card in script form: the magnetic and contactless tracks, plus chip tag values
        /// in hex that the pad hands over. WithCard puts it inside the script's card object.
        /// </summary>
        internal const string Card = "'tags':{'msrTrack1':'%B4761739001010010^TEST/CARD^2512201000?','msrTrack2':'4761739001010010=25122010000000000000'," +
            "'contactlessTrack1':'%B4761739001010010^TEST/CARD^2512201000?','contactlessTrack2':'4761739001010010=2512201'," +
            "'5A':'4761739001010010FF','57':'4761739001010010D2512201FFFF','50':'56495341','5F28':'0840','9F26':'1A2B3C4D5E6F7081'}";

        internal readonly PadServer Pad;
        internal readonly PTxCoreConfig Config;
        /// <summary>
        /// The driver is given this same instance. Tests set the engine's inputs here before a call
        /// and read the driver's results here after it.
        /// </summary>
        internal readonly TagsObject Tags = new TagsObject();
        internal readonly IPINPad Driver;
        internal readonly List<string> Log = new List<string>();
        internal readonly List<string> Trace = new List<string>();

        internal static PadSession Start(string script, bool open = true)
        {
            // Single quotes become double quotes so scripts need no escaping, which means a script
            // value can hold no apostrophe. Port 0 lets the system pick a free port, which
            // pad.Port reports after Start.
            var pad = new PadServer(script.Replace('\'', '"'), TextWriter.Null);
            pad.Start(0);
            return new PadSession(pad, pad.Port, open);
        }

        /// <summary>
        /// A pad whose customer presents the test card at the first status request, for a sale of 5.00.
        /// </summary>
        internal static PadSession WithCard(string card)
        {
            // polls 1 makes the card appear at the first status request. 500 is the sale of 5.00,
            // with two decimals for currency 840.
            PadSession session = Start("{'polls':1,'card':{" + card + "," + Card + "}}");
            session.Tags.SetIntValue(TagsObject.Element.InputAmount, 500);
            return session;
        }

        internal PadSession(PadServer pad, int port, bool open = true)
        {
            // The folder is made before the driver is built. The handlers are attached before Open
            // so that Open's own events are caught.
            TestFolder.WithSettings();
            Pad = pad;
            Config = MakeConfig(port);
            Driver = new ModularityMP3PINPad(Config, Tags);
            // Each list is locked while it is filled, in case an event arrives on a thread other
            // than the test's.
            Driver.PINPadEventLog += (sender, e) => { lock (Log) Log.Add(e.Text); };
            Driver.PINPadTraceEvent += (sender, e) => { lock (Trace) Trace.Add(e.Text); };
            if (open)
                Driver.Open();
        }

        /// <summary>
        /// These values are what the Initialize test expects to find on the pad. The two timeouts
        /// bound how long waiting calls may block.
        /// </summary>
        internal static PTxCoreConfig MakeConfig(int port)
        {
            var config = new PTxCoreConfig();
            config.PINPad.ConnectionType = PTxCore.DeviceConnectionType.Ethernet;
            config.PINPad.IPAddress = "127.0.0.1";
            config.PINPad.IPPort = port;
            config.Merchant.CountryCode = 840;
            config.Merchant.CurrencyCode = 840;
            config.EMV.EnableEMV = true;
            config.EMV.TerminalCapabilities = "E0F8C8";
            config.EMV.AddTerminalCapabilities = "F000F0A001";
            config.EMV.TerminalType = "22";
            config.EMV.SupportedAIDs.Add(new PTxCoreConfigAid { AID = "A0000000031010", Name = "VISA", AppVersion = "008C", TACDefault = "DC4000A800" });
            config.EMV.SupportedAIDs.Add(new PTxCoreConfigAid { AID = "A0000000041010", Name = "MASTERCARD", AppVersion = "0002" });
            config.Contactless.EnableContactless = true;
            config.Contactless.TerminalCapabilities = "E068C8";
            config.Contactless.AddTerminalCapabilities = "F000F0A001";
            config.Contactless.SupportedAIDs.Add(new PTxCoreConfigContactlessAid { AID = "A00000002501", Name = "AMEX", EnableMobileDeviceCvm = true });
            config.Contactless.SupportedAIDs.Add(new PTxCoreConfigContactlessAid { AID = "A0000000041010", Name = "MASTERCARD" });
            config.Contactless.SupportedAIDs.Add(new PTxCoreConfigContactlessAid { AID = "A0000000031010", Name = "VISA", OfflineFloorLimit = 1000 });
            string modulus = new string('A', 64);
            config.CAKeys.Add(new PTxCoreConfigCaKey { RID = "A000000003", Index = "92", Modulus = modulus, Exponent = "03", ExpiryDate = "301231" });
            config.CAKeys.Add(new PTxCoreConfigCaKey { RID = "A000000004", Index = "05", Modulus = modulus, Exponent = "03", ExpiryDate = "201231" });
            config.CAKeys.Add(new PTxCoreConfigCaKey { RID = "A000000025", Index = "0F", Modulus = modulus, Exponent = "03", ExpiryDate = "301231" });
            config.Terminal.StandardEntryTimeout = 2;
            config.Terminal.CardEntryTimeout = 6;
            return config;
        }

        /// <summary>
        /// A protected constant of the engine's PINPadBase, such as CARD_READ_ERROR.
        /// </summary>
        internal static int Const(string name)
        {
            // Reflection reads a non-public static field. An unknown name makes GetField return
            // null and this line throw, and the field must hold an int for the unboxing cast.
            return (int)typeof(PINPadBase).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        internal int Tag(TagsObject.Element element)
        {
            return Tags.GetIntValue(element);
        }

        public void Dispose()
        {
            // The driver is closed while the pad still runs, so Close can still talk to it.
            Driver.Close();
            if (Pad != null)
                Pad.Stop();
        }
    }

    /// <summary>
    /// A pad that answers each request with the frame parts that a test crafts from its id.
    /// </summary>
    internal sealed class FakePad : IDisposable
    {
        /// <summary>
        /// Port 0 asks the system for a free loopback port, which is read back from LocalEndpoint
        /// after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        internal int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        internal FakePad(Func<int, byte[][]> answer)
        {
            _listener.Start();
            // A background thread serves a single client. It assumes each read holds one whole
            // request, takes the first id number in it and writes the parts the test gave for that
            // id. It pauses 50 ms between parts so they tend to arrive as separate reads. Any
            // exception, such as a read with no id or the listener stopped by Dispose, ends the
            // thread quietly.
            new Thread(() =>
            {
                try
                {
                    using (TcpClient client = _listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] buffer = new byte[4096];
                        int count;
                        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            int id = int.Parse(Regex.Match(Encoding.UTF8.GetString(buffer, 0, count), "\"id\":(\\d+)").Groups[1].Value);
                            foreach (byte[] part in answer(id))
                            {
                                stream.Write(part, 0, part.Length);
                                Thread.Sleep(50);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Quotes are swapped as in PadSession.Start, then the UTF-8 bytes are framed by
        /// PadServer.Frame.
        /// </summary>
        internal static byte[] Frame(string json)
        {
            return PadServer.Frame(Encoding.UTF8.GetBytes(json.Replace('\'', '"')));
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
