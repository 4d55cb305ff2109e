/*
 * Drives a card terminal that speaks JSON-RPC messages over a serial, Ethernet or USB link, and
 * maps the IPINPad operations onto the terminal's commands. Each command is built by an Mp3
 * helper, framed and sent by Mp3SendMessage, and answered through Mp3RecvMessage. The incrementing
 * _mp3MessageId ties each reply to the request just sent. Interactive operations start a prompt or
 * kernel transaction, then loop: they wait up to PollingInterval on the prompt-timer and cancel
 * events, and otherwise poll getStatus and act on its fields. Card data lands in the shared
 * _tagsObj, which carries it from GetSwipeOrInsert through EmvStart and EmvExecute to EmvFinish.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.Modularity
{
	/// <summary>
	/// Every public IPINPad operation except the static config helpers first checks _open and
	/// throws DEVICE_NOT_OPEN when it is false. Operations the terminal does not offer here (secure
	/// prompts, MAC, session keys, signature, online and offline PIN) then throw
	/// FEATURE_NOT_SUPPORTED instead of returning a result.
	/// </summary>
	public class ModularityMP3PINPad : PINPadBase, IPINPad
	{
		public const string Name               = "Modularity MP3 PINPad";
		public const string ShortName          = "ModularityMP3";
		/// <summary>
		/// Loaded from the driver XML by Open and written back by Close. Mp3GetInfo updates Model
		/// in between, so the model string read from the device is what Close saves.
		/// </summary>
		private ModularityMP3DriverConfig _driverProperties;
		/// <summary>
		/// Milliseconds each polling loop waits on the events before it sends another getStatus. At
		/// 200 ms, a loop that runs for a 30-second timeout polls the device about 150 times.
		/// </summary>
		private const int PollingInterval = 200;
		
		// Cancellation variables
		private readonly AutoResetEvent[] _internalPollingEvents = new AutoResetEvent[Enum.GetNames(typeof(PollingEvent)).Length];
		/// <summary>
		/// One-shot timer used for prompt timeouts and for the remove-card beep. PromptTimeoutEvent
		/// runs on a timer thread and only signals the PromptTimer event, so the loops that wait on
		/// _internalPollingEvents are the ones that react.
		/// </summary>
		private readonly System.Timers.Timer _promptTimer = new System.Timers.Timer();

		/// <summary>
		/// Reply timeout in milliseconds for ordinary commands. Mp3RecvMessage passes it to
		/// Receive.
		/// </summary>
		private const double CommandResponseTimeOutValue = 5.0 * 1000;
		/// <summary>
		/// A 10-second reply timeout, used only for startTransaction.
		/// </summary>
		private const double CommandResponseLongTimeOutValue = 10.0 * 1000;
		/// <summary>
		/// A 30-second reply timeout, used only for endStream, which waits for the terminal to
		/// accept a downloaded image.
		/// </summary>
		private const double CommandResponseExtraLongTimeOutValue = 30.0 * 1000;

        /// <summary>
        /// Pre-incremented by every request builder, so the first request carries id 1.
        /// Mp3RecvMessage rejects any reply whose id differs from the current value, so a request
        /// must get its reply before the next request is built.
        /// </summary>
        private int _mp3MessageId = 0;

        /// <summary>
        /// Each member's value is also its index into _internalPollingEvents, and the array is
        /// sized from the member count. Values must therefore stay 0..n-1 with no gaps. WaitAny
        /// returns the lowest signalled index, so PromptTimer wins when both events are set at
        /// once.
        /// </summary>
        private enum PollingEvent : int
        {
            PromptTimer = 0,
            CancelThreadEvent = 1,
        }

        /// <summary>
        /// A parsed snapshot of one getStatus reply, built by Mp3GetStatus and read by every
        /// polling loop. The loops branch on LastError first, then Terminal, then Transaction, UI
        /// and the card-presence flags.
        /// </summary>
        internal class GetStatusInfo
        {
            /// <summary>
            /// Mp3GetStatus fills this with Enum.Parse on the device's text, so member names must
            /// match the strings the terminal sends, letter for letter and in the same case.
            /// </summary>
            internal enum TerminalStatus : int
            {
                notSet = -1,
                idle = 0,
                transaction = 1,
                prompt = 2,
                error = 3,
            }

            /// <summary>
            /// The polling loops react to wait (card inserted, in GetSwipeOrInsert), read (card
            /// data ready), do (cryptogram ready, in EmvExecute) and end (host response processed,
            /// in EmvFinish).
            /// </summary>
            internal enum TransactionStatus : int
            {
                notSet = -1,
                idle = 0,
                wait = 1,
                read = 2,
                /// <summary>
                /// The @ prefix lets the C# keyword serve as a member name, so Enum.Parse can match
                /// the device's text "do".
                /// </summary>
                @do = 3,
                end = 4,
            }

            /// <summary>
            /// GetSwipeOrInsert treats a card as inserted only when UI is idle, in addition to the
            /// wait and ContactInserted checks.
            /// </summary>
            internal enum UIStatus : int
            {
                notSet = -1,
                idle = 0,
                menu = 1,
                pin = 2,
            }

            /// <summary>
            /// Unlike the other enums, this is filled by casting the numeric lastError value.
            /// Members count up from 0, so a reply of "1" is mp3Error_General and "11" is
            /// mp3Error_MultipleCardsDetected. A number beyond the list still casts, and then
            /// matches no named case.
            /// </summary>
            internal enum ErrorCode : int
            {
                mp3Error_None = 0,
                mp3Error_General,
                mp3Error_Chip,
                mp3Error_UnsupportedAid,
                mp3Error_AppBlocked,
                mp3Error_CardBlocked,
                mp3Error_CardRemovedPrematurely,
                mp3Error_SecondTap,
                mp3Error_UserCancel,
                mp3Error_PrematureTap,
                mp3Error_GpoFailure,
                mp3Error_MultipleCardsDetected,
                mp3Error_SwitchInterface,
            }

            /// <summary>
            /// The status fields are public and Mp3GetStatus fills them after construction. The
            /// three bool flags keep their default of false until that happens.
            /// </summary>
            public TerminalStatus Terminal;
            public TransactionStatus Transaction;
            public UIStatus UI;
            public ErrorCode LastError;
            public bool MsrSwiped;
            public bool ContactInserted;
            public bool ContactlessInField;
            public string ErrorDevice;

            /// <summary>
            /// Starts the three states at notSet and the error at none, so a fresh object records
            /// no status yet.
            /// </summary>
            public GetStatusInfo()
            {
                Terminal = TerminalStatus.notSet;
                Transaction = TransactionStatus.notSet;
                UI = UIStatus.notSet;
                LastError = ErrorCode.mp3Error_None;
                ErrorDevice = string.Empty;
            }
        }

        /// <summary>
        /// Clears the signature-capture and PIN-operation capability flags, wires the prompt timer,
        /// and creates one auto-reset event per PollingEvent member. No device I/O happens until
        /// Open.
        /// </summary>
        public ModularityMP3PINPad(PTxCoreConfig config, TagsObject tagsObj)
            : base(config, tagsObj)
		{     
			_signatureCaptureSupported    = false;
			_pinOperationsSupported       = false;
			
			// The handler only raises the PromptTimer event. All timeout handling stays on the
			// thread that runs the polling loop.
			_promptTimer.Elapsed += new ElapsedEventHandler(PromptTimeoutEvent);
			
			// Each event is stored at the index of its enum value, matching the casts used by
			// Cancel, StartPromptTimer and the WaitAny switches.
			foreach (PollingEvent obj in Enum.GetValues(typeof(PollingEvent)))
				_internalPollingEvents[(int)obj] = new AutoResetEvent(false);
		}

		//--------------------------------------------------------------------------
		//
		public static ModularityMP3DriverConfig GetDriverConfigObject()
		{
			// Reads ModularityMP3.xml from the drivers folder. A failed open throws
			// LOAD_PINPAD_DRIVER_ERROR instead of returning null.
			DriverSettings<ModularityMP3DriverConfig> drvSettings = new DriverSettings<ModularityMP3DriverConfig>();
			if (!drvSettings.Open(PTxCoreProperties.DriversFolder + "ModularityMP3.xml"))
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.LOAD_PINPAD_DRIVER_ERROR));

			return drvSettings.DriverProperties;
		}

		//--------------------------------------------------------------------------
		//
		public static void SetDriverConfigObject(ModularityMP3DriverConfig dataObj)
		{
			// Opens the same file before saving so the settings wrapper is bound to it, then
			// replaces its properties wholesale with dataObj.
			DriverSettings<ModularityMP3DriverConfig> drvSettings = new DriverSettings<ModularityMP3DriverConfig>();
			if (!drvSettings.Open(PTxCoreProperties.DriversFolder + "ModularityMP3.xml"))
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.LOAD_PINPAD_DRIVER_ERROR));

			drvSettings.DriverProperties = dataObj;
			drvSettings.Save();
		}

		/// <summary>
		/// Explicit interface events forward subscriptions to the base class events, so listeners
		/// attached through IPINPad receive the base class's log and trace output.
		/// </summary>
		event EventHandler<EventLogArgs> IPINPad.PINPadEventLog
		{
			add { base.PINPadEventLog += value; }
			remove { base.PINPadEventLog -= value; }
		}
		
		event EventHandler<TraceEventArgs> IPINPad.PINPadTraceEvent
		{
			add { base.PINPadTraceEvent += value; }
			remove { base.PINPadTraceEvent -= value; }
		}

		//--------------------------------------------------------------------------
		//
		public void Open()
		{
            // Reloads the driver settings on every Open, so any change made by
            // SetDriverConfigObject since the last Close takes effect here.
            _driverProperties = ModularityMP3PINPad.GetDriverConfigObject();
			// A zero baud rate in the file falls back to 9600. Close then saves this default back
			// to the file.
			if (_driverProperties.BaudRate == 0)
				_driverProperties.BaudRate = 9600;
			
			// Serial links use 8 data bits and no parity at the configured baud rate, and Ethernet
			// uses the configured address and port. Both go through the base OpenPort.
			if (_configObj.PINPad.ConnectionType == PTxCore.DeviceConnectionType.SerialPort)
				base.OpenPort(_configObj.PINPad.SerialCommPort, _driverProperties.BaudRate, 8, Parity.None);
			else if (_configObj.PINPad.ConnectionType == PTxCore.DeviceConnectionType.Ethernet)
				base.OpenPort(_configObj.PINPad.IPAddress, _configObj.PINPad.IPPort);
			else if (_configObj.PINPad.ConnectionType == PTxCore.DeviceConnectionType.Usb)
            {
                // The USB link builds its own comms object, hooks its trace output to this
                // driver's trace event, and clears stale input before any request is sent.
                _deviceComms = new ModularityMP3DeviceCommsUsbXac();
                _deviceComms.TraceEvent += base.TriggerPINPadTraceEvent;
                _deviceComms.Open();
                _deviceComms.ClearBuffer();
                // The USB branch sets _open itself. Every later operation checks that flag before
                // touching the device.
                _open = true;
            }
            else
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.UNSUPPORTED_CONNECTION_TYPE));	
		}

		//--------------------------------------------------------------------------
		//
		public void Close()
		{
			// Closes the link before saving the driver properties, which include any Model value
			// read from the device.
			base.ClosePort();
            ModularityMP3PINPad.SetDriverConfigObject(_driverProperties);
		}

		//--------------------------------------------------------------------------
		//
		public bool Cancel()
		{
			// Cancel does not talk to the device. It signals CancelThreadEvent, and the next
			// WaitAny in an active polling loop returns that index.
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

            // An auto-reset event stays set until one wait consumes it. A Cancel issued while no
            // loop is waiting is therefore taken by the first wait of the next loop, which ends
            // that operation at once.
            _internalPollingEvents[(int)PollingEvent.CancelThreadEvent].Set();
            return true;
        }

		//--------------------------------------------------------------------------
		//
		public string GetSerialNumber()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

            // getVersion is sent first, and only for its side effect of storing the firmware
            // version tag. The serial number comes from getInfo, and an empty string comes back if
            // either exchange fails.
            Mp3GetVersion();
            return Mp3GetInfo();
		}

		//--------------------------------------------------------------------------
		//
		public bool Initialize()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			// Shows a wait message at once, because the clear and load commands below each take
			// their own round trip.
			DisplayText(Message.PINPadMessageID.PleaseWait, false);
			// The returned serial number is not needed here. The call runs for the tags and the
			// Model value it stores.
			GetSerialNumber(); 			

			// The device clock and locale are set before any EMV data. Failing either one stops
			// initialisation with false.
			if (!Mp3SetDateTime())
				return false;

			if (!Mp3SetLocale(_configObj.Merchant.Language))
				return false;

            // Load AID list
            Mp3ClearAID();
            // All contact AIDs, contactless AIDs and CA keys are cleared even when EMV is
            // disabled, so a terminal set up with EMV turned off keeps no earlier EMV tables.
            Mp3ClearContactlessAID();
            Mp3ClearCAKey();
            // The dictionary below sends 9F1A as the country code padded to four digits. For
            // example, country code 124 becomes "0124".
            if (_configObj.EMV.EnableEMV)
            {
              // Update Terminal Parameters
			  var initTerminalParametersMap = new Dictionary<string, string>
				{
                    {"9F33", _configObj.EMV.TerminalCapabilities},
                    {"9F40", _configObj.EMV.AddTerminalCapabilities},
                    {"9F35", _configObj.EMV.TerminalType},
                    {"9F1A", String.Format(CultureInfo.InvariantCulture, "{0:0000}", (int)_configObj.Merchant.CountryCode)}
				};
				
				// Contact terminal parameters go in one setTerminalParameter request, before any
				// AID is loaded.
				if (!Mp3SetTerminalParameter(initTerminalParametersMap))
                        return false;

                // Each contactless block below looks for a configured AID whose first ten
                // characters match one RID. Only when such an AID exists does it send that brand's
                // parameters, tagged with the brand string passed to
                // Mp3SetContactlessTerminalParameter.
                if (_configObj.Contactless.EnableContactless)
                {
                    // CONTACTLESS AMEX - A00000002501
                    PTxCoreConfigContactlessAid ctlessAid = _configObj.Contactless.SupportedAIDs.Find(
                        delegate(PTxCoreConfigContactlessAid x)
                        {
                            return x.AID.Substring(0, 10) == "A000000025";
                        });
                    if (ctlessAid != null)
                    {
                        // Works on a byte copy of the contactless terminal capabilities, so the
                        // configured string is left unchanged.
                        byte[] terminalCapabilities = B2Utilities.StringToHexArray(_configObj.Contactless.TerminalCapabilities);
                        // Sets the top bit of the second byte only when the matched AID enables
                        // mobile device CVM. For example, capabilities E068C8 become E0E8C8.
                        if (ctlessAid.EnableMobileDeviceCvm)
                            terminalCapabilities[1] |= 0x80;

						var amexInitTerminalParametersMap = new Dictionary<string, string>
						{
							{"9F33", B2Utilities.HexArrayToString(terminalCapabilities, 0, terminalCapabilities.Length)},
							{"9F40", _configObj.Contactless.AddTerminalCapabilities},
							{"9F35", _configObj.EMV.TerminalType}						
						};
						
						// Any failed parameter load aborts Initialize with false. AIDs and keys
						// already sent stay on the device.
						if (!Mp3SetContactlessTerminalParameter("amex", amexInitTerminalParametersMap))
                            return false;
					}

                    // CONTACTLESS MASTERCARD - A00000000410/A0000000043060
                    PTxCoreConfigContactlessAid mcAid = _configObj.Contactless.SupportedAIDs.Find(
                        delegate(PTxCoreConfigContactlessAid x)
                        {
                            return x.AID.Substring(0, 10) == "A000000004";
                        });
                    if (mcAid != null)
                    {	
						var mcInitTerminalParametersMap = new Dictionary<string, string>
						{
							{"9F33", _configObj.Contactless.TerminalCapabilities},
							{"9F40", _configObj.Contactless.AddTerminalCapabilities},
							{"9F35", _configObj.EMV.TerminalType}						
						};
						
						if (!Mp3SetContactlessTerminalParameter("mastercard", mcInitTerminalParametersMap))
                            return false;
					}
					
					// CONTACTLESS VISA - A0000000031010/A000000003101001/A000000003101002
                    PTxCoreConfigContactlessAid visaAid = _configObj.Contactless.SupportedAIDs.Find(
                        delegate(PTxCoreConfigContactlessAid x)
                        {
                            return x.AID.Substring(0, 10) == "A000000003";
                        });
                    if (visaAid != null)
                    {
						// This brand also gets 9F66, built by PTxCore.SetVisaTTQ from both sets of
						// terminal capabilities and the matched AID's floor limit and mobile CVM
						// flag.
						var visaInitTerminalParametersMap = new Dictionary<string, string>
                        {
                            {"9F33", _configObj.Contactless.TerminalCapabilities},
							{"9F40", _configObj.Contactless.AddTerminalCapabilities},
							{"9F35", _configObj.EMV.TerminalType},
							{"9F66", PTxCore.SetVisaTTQ(_configObj.EMV.TerminalCapabilities, _configObj.Contactless.TerminalCapabilities, visaAid.OfflineFloorLimit, visaAid.EnableMobileDeviceCvm)}
						};
						
						if (!Mp3SetContactlessTerminalParameter("visa", visaInitTerminalParametersMap))
                            return false;
					}
                }

                // Contact AIDs are sent one request each, in configuration order. The first
                // failure stops the load.
                foreach (PTxCoreConfigAid aid in _configObj.EMV.SupportedAIDs)
                {
                    if (!Mp3UpdateAID(aid))
                        return false;
                }

                // Contactless AIDs are loaded only when contactless is enabled, after every
                // contact AID.
                if (_configObj.Contactless.EnableContactless)
                {
                    foreach (PTxCoreConfigContactlessAid ctlessAid in _configObj.Contactless.SupportedAIDs)
                    {
                        if (!Mp3UpdateContactlessAID(ctlessAid))
                            return false;
                    }
                }

                // A CA key is sent only when its RID equals the first ten characters of some
                // configured contact AID and it has not expired. Keys matching only a contactless
                // AID are skipped.
                foreach (PTxCoreConfigCaKey caKey in _configObj.CAKeys)
                {
                    // Check if AID supported in configuration
                    if (_configObj.EMV.SupportedAIDs.FindIndex(
                        delegate(PTxCoreConfigAid x)
                        {
                            return x.AID.Substring(0, 10) == caKey.RID;
                        }) < 0)
                        continue;

                    // Expired keys are skipped rather than treated as errors, so initialisation
                    // can still succeed.
                    if (PINPadBase.IsCapkExpired(caKey.ExpiryDate))
                        continue;

                    if (!Mp3UpdateCAKey(caKey))
                        return false;
                }
            }

			// Returns true only after every enabled load step succeeded.
			return true;
		}

		//--------------------------------------------------------------------------
		//
		public bool Download(string fileName, bool restartDevice)
		{
			// Updates the terminal by streaming a file: startStream with type "application",
			// base64 chunks through appendStream, then endStream and a reset.
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

            bool result = false;
            // A missing file is logged and returns false before any command is sent to the device.
            if (!File.Exists(fileName))
            {
                TriggerEventLog(EventLogArgs.Level.Debug, Message.GetOperatorText(Message.OperatorMessageID.DOWNLOAD_FILE_ERROR) + "(" + fileName + "): " + "File Missing", true);
                return false;
            }

            Byte[] imageBlob = null;
            try
            {
                // The whole file is read into memory before streaming starts, so a read error
                // returns false without opening a stream on the device.
                using (FileStream fileReader = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    BinaryReader binaryReader = new BinaryReader(fileReader);
                    int fileLength = (int)(new FileInfo(fileName).Length);
                    imageBlob = binaryReader.ReadBytes(fileLength);
                }
            }
            catch (Exception ex)
            {
                TriggerEventLog(EventLogArgs.Level.Debug, Message.GetOperatorText(Message.OperatorMessageID.DOWNLOAD_FILE_ERROR) + "(" + fileName + "): " + ex.Message, true);
                return false;
            }

            try
            {
                if (!Mp3StartStream("application"))
                    return false;

                // Walks the image in 768-byte blocks. Each full block encodes to exactly 1024
                // base64 characters with no padding.
                int imageIndex = 0;
                while (imageIndex < imageBlob.Length)
                {
                    var dataBlock = string.Empty;
                    // For a 2000-byte file, the blocks are 768, 768 and 464 bytes. imageIndex
                    // moves 0, 768, 1536, then 2304, which ends the loop.
                    if ((imageBlob.Length - imageIndex) > 768)
                    {
                        dataBlock = Convert.ToBase64String(imageBlob, imageIndex, 768);
                        imageIndex += 768;
                    }
                    else
                    {
                        // The last block takes only the remaining bytes. Adding a full 768
                        // afterwards still pushes imageIndex past the end, which ends the loop.
                        dataBlock = Convert.ToBase64String(imageBlob, imageIndex, (imageBlob.Length - imageIndex));
                        imageIndex += 768;
                    }

                    // A failed append returns false at once, but the finally block still runs.
                    if (!Mp3AppendStream(dataBlock))
                        return false;
                }
            }
            finally
            {
                // endStream is sent in every case once the try block is entered, with the
                // 30-second timeout, and the device is reset only when it succeeds. An early
                // return false inside the try still returns false, because the finally block
                // changes only the local variable.
                result = Mp3EndStream();
                if (result)
                    Mp3Reset();
            }
            return result;
		}
			
		//--------------------------------------------------------------------------
		//
		public bool ClearDisplay()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

            return Mp3ClearScreen();
        }
		
		//--------------------------------------------------------------------------
		//
		public PINPadEvent DisplayText(string text, bool waitForKey)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			// A null text returns Cancel without sending anything to the device.
			if (text == null)
				return PINPadEvent.Cancel;

            PINPadEvent result;
            // Without waitForKey, the text is shown and None is returned without waiting for a
            // reply from the user. A failed display is not reported.
            if (!waitForKey)
            {
                Mp3DisplayMessage(new string[] { text });
                result = PINPadEvent.None;
            }
            else
            {
                // The prompt offers both the enter and cancel keys. If the prompt cannot be shown,
                // the method returns Cancel before the timer starts.
                if (!Mp3DisplayPrompt(new string[] { text }, true, true))
                    return PINPadEvent.Cancel;

                // StandardEntryTimeout is in seconds; StartPromptTimer multiplies it by 1000.
                StartPromptTimer(_configObj.Terminal.StandardEntryTimeout);
                while (true)
                {
                    // Returns the index of a signalled event, or WaitHandle.WaitTimeout after
                    // PollingInterval. The timeout value matches no case, so control falls through
                    // to the status poll.
                    int waitEvent = WaitHandle.WaitAny(_internalPollingEvents, PollingInterval);
                    switch ((PollingEvent)waitEvent)
                    {
                        case PollingEvent.PromptTimer:
                            StopPromptTimer();
                            Mp3ClearScreen();
                            _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, ENTRY_TIMEOUT);
                            return PINPadEvent.Timeout;

                        case PollingEvent.CancelThreadEvent:
                            StopPromptTimer();
                            Mp3ClearScreen();
                            _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_FAILURE);
                            return PINPadEvent.Clear;
                    }
                    // Timeout - Poll Status Register
                    GetStatusInfo status = Mp3GetStatus();
                    // A failed status exchange ends the prompt as Cancel, after stopping the timer
                    // and clearing the screen.
                    if (status == null)
                    {
                        StopPromptTimer();
                        Mp3ClearScreen();
                        result = PINPadEvent.Cancel;
                        break;
                    }
                    else if (status.Terminal != GetStatusInfo.TerminalStatus.prompt)
                    {
                        // Once the terminal leaves the prompt state, the key has been pressed.
                        // getUserInput turns it into Yes for enter or Clear for cancel.
                        StopPromptTimer();
                        Mp3ClearScreen();
                        result = Mp3GetUserInput();
                        break;
                    }

                }
            }

            return result;
		}
		
		//--------------------------------------------------------------------------
		//
		public PINPadEvent DisplayText(Message.PINPadMessageID id, bool waitForKey)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			return DisplayText(Message.GetPINPadText(id, _cardHolderLanguage), waitForKey);
		}

		//--------------------------------------------------------------------------
		//
		public PINPadEvent DisplayRawText(string[] textLines, bool waitForKey)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}
		
		//--------------------------------------------------------------------------
		//
		public PINPadEvent DisplaySecurePrompt(int promptIndex, string formName)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}

		//--------------------------------------------------------------------------
		//
		public PINPadEvent DisplayMenu(string title, string[] items)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

            PINPadEvent result;
            // The menu polling loop mirrors DisplayText's. When the terminal leaves the prompt
            // state, getMenuSelection returns the chosen entry.
            if (!Mp3DisplayMenu(title, items))
                return PINPadEvent.Cancel;

            // The selection path and the status-failure path return without calling
            // StopPromptTimer. The next StartPromptTimer resets the event and restarts the timer.
            StartPromptTimer(_configObj.Terminal.StandardEntryTimeout);
            while (true)
            {
                int waitEvent = WaitHandle.WaitAny(_internalPollingEvents, PollingInterval);
                switch ((PollingEvent)waitEvent)
                {
                        // Timeout
                    case PollingEvent.PromptTimer:
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, ENTRY_TIMEOUT);
                        return PINPadEvent.Timeout;

                        // Thread Cancelled
                    case PollingEvent.CancelThreadEvent:
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_FAILURE);
                        return PINPadEvent.Clear;
                }
                // Timeout - Poll Status Register
                GetStatusInfo status = Mp3GetStatus();
                if (status == null)
                {
                    result = PINPadEvent.Cancel;
                    break;
                }
                else if (status.Terminal != GetStatusInfo.TerminalStatus.prompt)
                {
                    // Menu entries are numbered from zero. Mp3GetMenuSelection turns index n into
                    // PINPadEvent.Credit plus n.
                    result = Mp3GetMenuSelection();
                    break;
                }

            }

            return result;
		}

		//--------------------------------------------------------------------------
		//
		public PINPadEvent DisplayCustomForm(string localFileName, string formName, string[] textLines, bool waitForKey)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}
		
		//--------------------------------------------------------------------------
		//
		public bool DisplayWelcomeScreen()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

            // Uses the merchant language rather than the cardholder language, and reports true
            // whatever the display result.
            Mp3DisplayMessage(new string[] { Message.GetPINPadText(Message.PINPadMessageID.InsertSwipeCard, _configObj.Merchant.Language) });
			return true;
		}

		//--------------------------------------------------------------------------
		//
		public bool LoadSessionKeys(string macSessionKey, string pinSessionKey, string msgSessionKey)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}

		//--------------------------------------------------------------------------
		//
		public string GenerateMac(string macText)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}

		//--------------------------------------------------------------------------
		//
		public bool VerifyMac(string macText, string macValue)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}

		//--------------------------------------------------------------------------
		//
		public bool DecryptBalance(string encryptedBalance, string msgSessionKey)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}

		//--------------------------------------------------------------------------
		//
		public bool GetManualEntry()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}
		
		//--------------------------------------------------------------------------
		//
		public bool GetSwipe()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

            // Starts a kernel transaction with only the magnetic reader enabled and shows a prompt
            // with just a cancel key. If that setup fails, nothing is left to stop.
            if (!CardEntryPrompt(false, false))
                return false;

            // CardEntryTimeout is in seconds, like StandardEntryTimeout.
            StartPromptTimer(_configObj.Terminal.CardEntryTimeout);

            while (true)
            {
                // Each exit path stops the timer, cancels the kernel transaction and clears the
                // screen, so no swipe session is left open on the device.
                int waitEvent = WaitHandle.WaitAny(_internalPollingEvents, PollingInterval);
                switch ((PollingEvent)waitEvent)
                {
                    // Timeout
                    case PollingEvent.PromptTimer:
                        StopPromptTimer();
                        Mp3CancelTransaction();
                        Mp3ClearScreen();
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, ENTRY_TIMEOUT);
                        return false;

                    // Thread Cancelled
                    case PollingEvent.CancelThreadEvent:
                        StopPromptTimer();
                        Mp3CancelTransaction();
                        Mp3ClearScreen();
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_FAILURE);
                        return false;
                }	
                // Timeout - Poll Status Register
                GetStatusInfo status = Mp3GetStatus();
                // A failed status exchange returns false without setting an entry-mode code. Any
                // code set by the send or receive helpers stays in place.
                if (status == null)
                {
                    StopPromptTimer();
                    Mp3CancelTransaction();
                    Mp3ClearScreen();
                    return false;
                }
                else if (status.LastError != GetStatusInfo.ErrorCode.mp3Error_None)
                {
                    // Any device error during a swipe is reported as CARD_READ_ERROR. Errors are
                    // checked before the prompt state, so an error wins over a key press in the
                    // same status.
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);
                    StopPromptTimer();
                    Mp3CancelTransaction();
                    Mp3ClearScreen();
                    return false;
                }
                else if (status.Terminal != GetStatusInfo.TerminalStatus.prompt)
                {
                    // Leaving the prompt state before a read means the cardholder pressed cancel.
                    // getUserInput consumes the key and records CARD_ENTRY_CANCELLED; the method
                    // still returns false.
                    StopPromptTimer();
                    Mp3CancelTransaction();
                    Mp3ClearScreen();
                    Mp3GetUserInput();
                    return false;
                }
                else if (status.Transaction == GetStatusInfo.TransactionStatus.read)
                {
                    // The read state means track data is ready. The screen is cleared before the
                    // transaction data is fetched.
                    StopPromptTimer();

                    Mp3ClearScreen();
                    
                    // Tag 9F39 is requested first so that PosEntryMode can be read back from the
                    // tags before the switch.
                    Mp3GetTransactionData(new string[] { "9F39" });
                    var posEntryMode = _tagsObj.GetStringValue(TagsObject.Element.PosEntryMode);
                    // Every entry mode, static swipe or not, takes the magnetic path here, because
                    // this prompt enabled only the magnetic reader.
                    switch (posEntryMode)
                    {
                        case PTxCore.CtlEntryMode.STATIC_SWIPE:
                        default:
                            _tagsObj.SetIntValue(TagsObject.Element.CardEntryMethod, CARD_READ);
                            Mp3GetTransactionData(new string[] 
                                { 
                                    "msrTrack1", 
                                    "msrTrack2",
                                    "msrTrack3" 
                                });
                            // Mp3GetTransactionData already parsed track 1 while storing it, so
                            // this runs the parse a second time on the stored value; ParseTrack2
                            // then works from the stored track 2.
                            base.ParseTrack1(_tagsObj.GetStringValue(TagsObject.Element.CardTrack1));
                            base.ParseTrack2();
                            break;
                    }

                    // The kernel transaction is cancelled only after the track data has been
                    // copied into the tags.
                    Mp3CancelTransaction();
                    return true;
                }
            }
		}
		
		//--------------------------------------------------------------------------
		//
		public bool GetSwipeOrInsert()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

            // Enables contact and magnetic reading, plus contactless when configured. The prompt
            // text changes with the set of enabled readers.
            if (!CardEntryPrompt(true, _configObj.Contactless.EnableContactless))
                return false;

            StartPromptTimer(_configObj.Terminal.CardEntryTimeout);
            while (true)
            {
                // Clear transaction data
                _tagsObj.SetIntValue(TagsObject.Element.CardEntryMethod, 0);
				
                // The per-round clear of CardEntryMethod above means a value seen later was set
                // during this round.
                int waitEvent = WaitHandle.WaitAny(_internalPollingEvents, PollingInterval);
                switch ((PollingEvent)waitEvent)
                {
                    // Timeout
                    case PollingEvent.PromptTimer:
                        StopPromptTimer();
                        Mp3CancelTransaction();
                        Mp3ClearScreen();
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, ENTRY_TIMEOUT);
                        return false;

                    // Thread Cancelled
                    case PollingEvent.CancelThreadEvent:
                        StopPromptTimer();
                        Mp3CancelTransaction();
                        Mp3ClearScreen();
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_FAILURE);
                        return false;
                }
                // Timeout - Poll Status Register
                GetStatusInfo status = Mp3GetStatus();
                if (status == null)
                {
                    StopPromptTimer();
                    Mp3CancelTransaction();
                    Mp3ClearScreen();
                    return false;
                }
                else if (status.LastError == GetStatusInfo.ErrorCode.mp3Error_SecondTap)
                {
                    // A second tap or a card collision shows two message lines for two seconds,
                    // then re-arms the same readers and restarts the timeout. The loop continues,
                    // waiting for a new card.
                    StopPromptTimer();
                    Mp3CancelTransaction();
                    Mp3ClearScreen();
                    Mp3DisplayMessage(new string[] { 
						Message.GetPINPadText(Message.PINPadMessageID.MoreThanOneCardDetected, _cardHolderLanguage), 
						Message.GetPINPadText(Message.PINPadMessageID.PleaseTryAgain, _cardHolderLanguage)
					});
                    // PINPadBase.Sleep blocks this thread. A Cancel raised during the pause is
                    // picked up by the next WaitAny.
                    PINPadBase.Sleep(2000);

                    Mp3ClearScreen();
                    if (!CardEntryPrompt(true, _configObj.Contactless.EnableContactless))
                        return false;
                    StartPromptTimer(_configObj.Terminal.CardEntryTimeout);
                }
                else if (status.LastError == GetStatusInfo.ErrorCode.mp3Error_MultipleCardsDetected)
                {
                    StopPromptTimer();
                    Mp3CancelTransaction();
                    Mp3ClearScreen();
                    Mp3DisplayMessage(new string[] { 
						Message.GetPINPadText(Message.PINPadMessageID.CollisionDetected, _cardHolderLanguage), 
						Message.GetPINPadText(Message.PINPadMessageID.PresentOneCard, _cardHolderLanguage)
					});
                    PINPadBase.Sleep(2000);

                    Mp3ClearScreen();
                    if (!CardEntryPrompt(true, _configObj.Contactless.EnableContactless))
                        return false;
                    StartPromptTimer(_configObj.Terminal.CardEntryTimeout);
                }
                else if (status.LastError == GetStatusInfo.ErrorCode.mp3Error_SwitchInterface)
                {
                    // A switch-interface error re-prompts with contactless turned off, leaving
                    // contact and magnetic reading on.
                    StopPromptTimer();
                    Mp3CancelTransaction();
                    Mp3ClearScreen();
                    Mp3DisplayMessage(new string[] {
						Message.GetPINPadText(Message.PINPadMessageID.CardSwitched, _cardHolderLanguage) 
					});
                    PINPadBase.Sleep(2000);

                    // Fallback to Swipe
                    if (!CardEntryPrompt(true, false))
                        return false;
                    StartPromptTimer(_configObj.Terminal.CardEntryTimeout);
                }
                else if (status.LastError == GetStatusInfo.ErrorCode.mp3Error_UnsupportedAid || status.LastError == GetStatusInfo.ErrorCode.mp3Error_GpoFailure)
                {
                    // Unsupported-AID and GPO errors are recoverable only when the error device is
                    // "contactless": the card is re-prompted without contactless. The same errors
                    // from any other device end the read with CARD_READ_ERROR.
                    if (status.ErrorDevice == "contactless")
                    {
                        StopPromptTimer();
                        Mp3CancelTransaction();
                        Mp3ClearScreen();
                        Mp3DisplayMessage(new string[] { 
						    Message.GetPINPadText(Message.PINPadMessageID.AppUnsupported, _cardHolderLanguage), 
						    Message.GetPINPadText(Message.PINPadMessageID.CardSwitched, _cardHolderLanguage)
					    });
                        PINPadBase.Sleep(2000);

                        // Fallback to EMV Contact
                        if (!CardEntryPrompt(true, false))
                            return false;
                        StartPromptTimer(_configObj.Terminal.CardEntryTimeout);
                    }
                    else
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);
                        StopPromptTimer();
                        Mp3CancelTransaction();
                        Mp3ClearScreen();
                        return false;
                    }
                }
                else if (status.LastError == GetStatusInfo.ErrorCode.mp3Error_Chip)
                {
                    // A chip error means a card was in the slot, so _cardInserted is set. That
                    // lets EmvRemoveCard wait for removal later.
                    _cardInserted = true;

                    // Trigger Technical Fallback When Allowed
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, 0);
                    // CardEntryMode is cleared just above, before this check reads the tags.
                    // Either way the method returns false, after a beep and a two-second message.
                    // Fallback allowed: FallbackMethod is set to SWIPE_FALLBACK. Fallback not
                    // allowed: CardReadStatus is set to CHIP_READ_ERROR.
                    if (PTxCore.IsTechnicalFallbackAllowed(_tagsObj, _configObj))
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.FallbackMethod, SWIPE_FALLBACK);
                        Mp3Beep();
                        Mp3DisplayMessage(new string[] { 
						    Message.GetPINPadText(Message.PINPadMessageID.CardReadError, _cardHolderLanguage),
						    Message.GetPINPadText(Message.PINPadMessageID.PleaseSwipeCard, _cardHolderLanguage)
					    });
                        PINPadBase.Sleep(2000);
                    }
                    else
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.CardReadStatus, CHIP_READ_ERROR);
                        Mp3Beep();
                        Mp3DisplayMessage(new string[] { 
						    Message.GetPINPadText(Message.PINPadMessageID.CardReadError, _cardHolderLanguage)
					    });
                        PINPadBase.Sleep(2000);
                    }
                    // This branch does not stop the timer or cancel the kernel transaction before
                    // returning.
                    return false;
                }
                else if (status.LastError != GetStatusInfo.ErrorCode.mp3Error_None)
                {
                    // Any other nonzero error ends entry as a read error. The recoverable errors
                    // are tested first, so they never reach this branch.
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);  
                    StopPromptTimer();
                    Mp3CancelTransaction();
                    Mp3ClearScreen();
                    return false;
                }
                else if (status.Terminal != GetStatusInfo.TerminalStatus.prompt)
                {
                    // The prompt state ends with no card read when the cardholder pressed cancel.
                    // The key is read so the entry mode records the cancel.
                    StopPromptTimer();
                    Mp3CancelTransaction();
                    Mp3ClearScreen();
                    Mp3GetUserInput();
                    return false;
                }
                else if (status.Transaction == GetStatusInfo.TransactionStatus.wait && status.ContactInserted == true && status.UI == GetStatusInfo.UIStatus.idle)
                {
                    // A chip card is detected when the kernel waits with the contact flag set and
                    // the UI idle. The kernel transaction is not cancelled here, so EmvStart can
                    // carry it on from this point.
                    StopPromptTimer();
                    Mp3ClearScreen();
                    // CARD_INSERTED together with _cardInserted marks the card for the EMV path
                    // and for EmvRemoveCard.
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMethod, CARD_INSERTED);
                    _cardInserted = true;
                    return true;
                }
                else if (status.Transaction == GetStatusInfo.TransactionStatus.read)
                {
                    StopPromptTimer();

                    Mp3ClearScreen();
                    
                    // Tag 9F39 is fetched first because the switch below reads PosEntryMode to
                    // choose which data set to request.
                    Mp3GetTransactionData(new string[] { "9F39" });
                    var posEntryMode = _tagsObj.GetStringValue(TagsObject.Element.PosEntryMode);
                    switch (posEntryMode)
                    {
                        case PTxCore.CtlEntryMode.STATIC_SWIPE:
                        default:
                            _tagsObj.SetIntValue(TagsObject.Element.CardEntryMethod, CARD_READ);
                            Mp3GetTransactionData(new string[] { "msrTrack1", "msrTrack2", "msrTrack3" });
                            ParseTrack1(_tagsObj.GetStringValue(TagsObject.Element.CardTrack1));
                            ParseTrack2();
                            break;

                        // A contactless magnetic-stripe read fetches the contactless tracks along
                        // with 9F34 and 9F6E, then parses tracks 1 and 2 like a swipe.
                        case PTxCore.CtlEntryMode.CONTACTLESS_MSR:
                            _tagsObj.SetIntValue(TagsObject.Element.CardEntryMethod, CTLS_CARD_READ);
                            Mp3GetTransactionData(new string[] { "contactlessTrack1", "contactlessTrack2", "9F34", "9F6E" });
                            ParseTrack1(_tagsObj.GetStringValue(TagsObject.Element.CardTrack1));
                            ParseTrack2();
                            break;

                        // A contactless EMV read fetches the full tag set in one request. The
                        // results map to the tags by position, so this list and the response stay
                        // aligned.
                        case PTxCore.CtlEntryMode.CONTACTLESS_EMV:
                            _tagsObj.SetIntValue(TagsObject.Element.CardEntryMethod, CTLS_ICC);
                            Mp3GetTransactionData(new string[] 
                                { 
                                    "4F",  // Application Identifier (AID) - card
                                    "50",  // Application Label 
                                    "57",  // Track2 Equivalent Data (9F6B)
                                    "5A",  // Application Primary Account Number (PAN) (5F20/5F2D/5F34/9F1F)                                                               
                                    "82",  // Application Interchange Profile (AIP)
                                    "84",  // Dedicated File (DF) 
                                    "95",  // Terminal Verification Results (TVR)
                                    "9A",  // Transaction Date (YYYY/MM/DD)
                                    "9B",  // Transaction Status Information (TSI)
                                    "9C",  // Transaction Type (00 Purchase, 20 Refund, 06 With Cashback, 09 Cashback)
                                    "5F20",// Cardholder Name (9F0B/9F20)
                                    "5F24",// Application Expiration Date (YYYY/MM)
                                    "5F25",// Application Effective Date
                                    "5F28",// Issuer Country Code
                                    "5F2A",// Transaction Currency Code
                                    "5F34",// Application Primary Account Number Sequence Number (PSN)
                                    "9F02",// Amount, Authorized (Numeric)
                                    "9F03",// Amount, Other (Numeric)
                                    "9F06",// AID - terminal (Application Identifier)
                                    "9F07",// Application Usage Control (AUC)
                                    "9F0D",// Issuer Action Code-Default
                                    "9F0E",// Issuer Action Code-Denial
                                    "9F0F",// Issuer Action Code-Online
                                    "9F10",// Issuer Application Data (IAD)
                                    "9F11",// Issuer Code Table Index
                                    "9F12",// Application Preferred Name
                                    "9F1A",// Terminal Country Code
                                    "9F1D",// Terminal Risk Management Data (TRMD)
                                    "9F26",// Application Cryptogram (Auth Request Cryptogram ARQC)
                                    "9F27",// Cryptogram Information Data (CID)
                                    "9F33",// Terminal Capabilities
                                    "9F34",// Cardholder Verification Method (CVM) Results
                                    "9F36",// Application Transaction Counter (ATC)
                                    "9F37",// Unpredictable Number (UN)
                                    "9F42",// Application Currency Code
                                    "9F66",// Terminal Transaction Qualifiers (TTQ)
                                    "9F6C",// Card Transaction Qualifiers (CTQ)
                                    "9F71" // Authorization Response Cryptogram ARPC (MAC)
                                });
                            // Asks for an online PIN only when PTxCore decides the contactless
                            // data require one, and returns false unless the entry returns Yes.
                            if (PTxCore.IsContactlessOnlinePinRequired(_tagsObj))
                            {
                                if (GetOnlinePin(PinEntryPrompt.EnterPin) != PINPadEvent.Yes)
                                    return false;
                            }
                            break;
                    }
                    // Every successful read cancels the kernel transaction before returning true,
                    // because the card data are already in the tags.
                    Mp3CancelTransaction();
                    return true;
                }
            }
		}
			
		//--------------------------------------------------------------------------
		//
		public PINPadEvent SelectCreditOrDebit()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

            PINPadEvent result;
            // The menu title is the fixed word "select". Credit is entry 0 and Debit entry 1, so
            // the index mapping in Mp3GetMenuSelection decides which event each becomes.
            if (!Mp3DisplayMenu("select", new string[] { 
					Message.GetPINPadText(Message.PINPadMessageID.Credit, _cardHolderLanguage),
					Message.GetPINPadText(Message.PINPadMessageID.Debit, _cardHolderLanguage)
				}))
                return PINPadEvent.Cancel;

            StartPromptTimer(_configObj.Terminal.StandardEntryTimeout);
            while (true)
            {
                int waitEvent = WaitHandle.WaitAny(_internalPollingEvents, PollingInterval);
                switch ((PollingEvent)waitEvent)
                {
                    // Timeout
                    case PollingEvent.PromptTimer:
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, ENTRY_TIMEOUT);
                        return PINPadEvent.Timeout;

                    // Thread Cancelled
                    case PollingEvent.CancelThreadEvent:
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_FAILURE);
                        return PINPadEvent.Clear;
                }
                // Timeout - Poll Status Register
                GetStatusInfo status = Mp3GetStatus();
                if (status == null)
                {
                    result = PINPadEvent.Cancel;
                    break;
                }
                else if (status.Terminal != GetStatusInfo.TerminalStatus.prompt)
                {
                    // Credit stores account type 1 and Debit stores 2, and both return Yes. Any
                    // other result, such as Clear or Cancel, is passed back unchanged and leaves
                    // the account type unset.
                    var key = Mp3GetMenuSelection();
                    switch (key)
                    {
                        case PINPadEvent.Credit:
                            _tagsObj.SetIntValue(TagsObject.Element.AccountType, 1); // Acct Type = CR.
                            return PINPadEvent.Yes;

                        case PINPadEvent.Debit:
                            _tagsObj.SetIntValue(TagsObject.Element.AccountType, 2); // Acct Type = DR.
                            return PINPadEvent.Yes;

                        default:
                            return key;
                    }
                }
            }

			return result;
		}
		
		//--------------------------------------------------------------------------
		//
		public PINPadEvent DoMsrDebit(bool retryAttempt)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}
		
		//--------------------------------------------------------------------------
		//
		public bool EmvStart()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));
			
			// Waits for the kernel, already started by GetSwipeOrInsert, to reach the read state.
			// There is no prompt timer here, so only cancel, an error or a status change ends the
			// wait.
			DisplayText(Message.PINPadMessageID.Processing, false);

            GetStatusInfo status = null;
            while (true)
            {
                // Only CancelThreadEvent is handled. A stale PromptTimer signal would fall through
                // to the status poll like an ordinary timeout.
                int waitEvent = WaitHandle.WaitAny(_internalPollingEvents, PollingInterval);
                switch ((PollingEvent)waitEvent)
                {
                    // Thread Cancelled
                    case PollingEvent.CancelThreadEvent:
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_FAILURE);
                        return false;
                }
                // Timeout - Poll Status Register
                status = Mp3GetStatus();
                // Status is checked in a fixed order: transport failure, then specific card
                // errors, then any other error, then an unexpected terminal state, card removal,
                // and finally the read state.
                if (status == null)
                {
                    return false;
                }
                else if (status.LastError == GetStatusInfo.ErrorCode.mp3Error_Chip)
                {
                    // The technical-fallback branch below matches the chip-error handling in
                    // GetSwipeOrInsert, so both entry points leave the same tags.
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, 0);
                    if (PTxCore.IsTechnicalFallbackAllowed(_tagsObj, _configObj))
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.FallbackMethod, SWIPE_FALLBACK);
                        Mp3Beep();
                        Mp3DisplayMessage(new string[] { 
						    Message.GetPINPadText(Message.PINPadMessageID.CardReadError, _cardHolderLanguage),
						    Message.GetPINPadText(Message.PINPadMessageID.PleaseSwipeCard, _cardHolderLanguage)
					    });
                        PINPadBase.Sleep(2000);
                    }
                    else
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.CardReadStatus, CHIP_READ_ERROR);
                        Mp3Beep();
                        Mp3DisplayMessage(new string[] { 
						    Message.GetPINPadText(Message.PINPadMessageID.CardReadError, _cardHolderLanguage)
					    });
                        PINPadBase.Sleep(2000);
                    }
                    return false;
                }
                else if (status.LastError == GetStatusInfo.ErrorCode.mp3Error_UnsupportedAid || status.LastError == GetStatusInfo.ErrorCode.mp3Error_GpoFailure)
                {
                    // Unsupported application and GPO failure both ask for a swipe. With
                    // brand-not-present fallback enabled, FallbackMethod is cleared. Otherwise
                    // CardReadStatus becomes CHIP_READ_ERROR.
                    Mp3Beep();
                    Mp3DisplayMessage(new string[] { 
						Message.GetPINPadText(Message.PINPadMessageID.AppUnsupported, _cardHolderLanguage),
						Message.GetPINPadText(Message.PINPadMessageID.PleaseSwipeCard, _cardHolderLanguage)					
					});
                    PINPadBase.Sleep(2000);
                
                    if (_configObj.EMV.EnableBrandNotPresentFallback)
                        _tagsObj.SetIntValue(TagsObject.Element.FallbackMethod, 0);
                    else
                        _tagsObj.SetIntValue(TagsObject.Element.CardReadStatus, CHIP_READ_ERROR);
                    return false;
                }
                else if (status.LastError == GetStatusInfo.ErrorCode.mp3Error_AppBlocked)
                {
                    Mp3Beep();
                    Mp3DisplayMessage(new string[] { 
						Message.GetPINPadText(Message.PINPadMessageID.CardBlocked, _cardHolderLanguage)
					});
                    PINPadBase.Sleep(2000);

                    // Blocked card and blocked application end the same way: a beep, a two-second
                    // message, CHIP_READ_ERROR and CARD_BLOCKED.
                    _tagsObj.SetIntValue(TagsObject.Element.CardReadStatus, CHIP_READ_ERROR);
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_BLOCKED);
                    return false;
                }
                else if (status.LastError == GetStatusInfo.ErrorCode.mp3Error_CardBlocked)
                {
                    Mp3Beep();
                    Mp3DisplayMessage(new string[] { 
						Message.GetPINPadText(Message.PINPadMessageID.CardBlocked, _cardHolderLanguage)
					});
                    PINPadBase.Sleep(2000);

                    _tagsObj.SetIntValue(TagsObject.Element.CardReadStatus, CHIP_READ_ERROR);
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_BLOCKED);
                    return false;
                }
                else if (status.LastError != GetStatusInfo.ErrorCode.mp3Error_None)
                {
                    // Any other error ends the read as a read error without a beep or a message.
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);
                    return false;
                }
                else if (status.Terminal != GetStatusInfo.TerminalStatus.transaction && status.Terminal != GetStatusInfo.TerminalStatus.prompt)
                {
                    // Both the transaction and prompt terminal states are allowed while the kernel
                    // reads the card. Any other state is treated as a read error.
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);
                    return false;
                }
                else if (status.ContactInserted == false)
                {
                    // A pulled card cancels the kernel transaction and clears _cardInserted, so
                    // EmvRemoveCard will not wait for a removal.
                    Mp3CancelTransaction();
                    _cardInserted = false;
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_REMOVED);
                    return false;
                }
                else if (status.Transaction == GetStatusInfo.TransactionStatus.read)
                    break;
            }
            
            // The DF53 to DF59 data are requested in a separate exchange. Its result is not
            // checked, so a failure here does not stop the main fetch.
            Mp3GetTransactionData(new string[] { 
                    "DF53",
                    "DF54",
                    "DF55",
                    "DF56",
                    "DF57",
                    "DF58",
                    "DF59"
                    });

            // The method's result is whether the main tag fetch succeeds. Each tag is stored
            // through the position-based mapping in Mp3GetTransactionData.
            return Mp3GetTransactionData(new string[] { 
                    "4F",  // Application Identifier (AID) - card
                    "50",  // Application Label 
                    "57",  // Track2 Equivalent Data
                    "5A",  // Application Primary Account Number (PAN)
                    "82",  // Application Interchange Profile (AIP)
                    "84",  // Dedicated File (DF)
                    "9A",  // Transaction Date (YYYY/MM/DD)
                    "9C",  // Transaction Type (00 Purchase, 20 Refund, 06 With Cashback, 09 Cashback)
                    "5F20",// Cardholder Name
                    "5F24",// Application Expiration Date (YYYY/MM)
                    "5F25",// Application Effective Date
                    "5F28",// Issuer Country Code
                    "5F2A",// Transaction Currency Code
                    "5F34",// Application Primary Account Number Sequence Number (PSN)
                    "9F06",// AID - terminal (Application Identifier)
                    "9F07",// Application Usage Control (AUC)
                    "9F0D",// Issuer Action Code-Default
                    "9F0E",// Issuer Action Code-Denial
                    "9F0F",// Issuer Action Code-Online
                    "9F11",// Issuer Code Table Index
                    "9F12",// Application Preferred Name
                    "9F1A",// Terminal Country Code
                    "9F33",// Terminal Capabilities
                    "9F42" // Application Currency Code
                    });
		}
		
		//--------------------------------------------------------------------------
		//
		public bool EmvExecute()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

            // The amount confirmation prompt runs only when the transaction is not forced online
            // and the global setting enables it. Any answer other than Yes ends the EMV step with
            // false.
            if (!_tagsObj.GetBoolValue(TagsObject.Element.EmvForceOnline))
            {
                if (PTxCoreProperties.EnableEmvAmountConfirmPrompt)
                {
                    if (PromptAmountConfirmation() != PINPadEvent.Yes)
                        return false;
                }
            }

            // Builds the five bytes sent to doTransaction under key 95. For example, with fallback
            // and skimming detection enabled, byte 3 becomes 0x80 | 0x08 = 0x88 and the other
            // bytes stay zero.
            byte[] contactFlags = new byte[5];
            if (_tagsObj.GetBoolValue(TagsObject.Element.EmvExtendSelection))
                contactFlags[0] |= 0x10;
            if (_tagsObj.GetBoolValue(TagsObject.Element.EmvFallbackAllowed))
                contactFlags[3] |= 0x80;
            if (_tagsObj.GetBoolValue(TagsObject.Element.EmvSkimmingDetectionEnabled))
                contactFlags[3] |= 0x08;
            if (_tagsObj.GetBoolValue(TagsObject.Element.EmvInformationReadingEnabled))
                contactFlags[3] |= 0x10;
            
			// Terminal decision: a PIN try count of zero requests AAC, forced online requests
			// ARQC, and anything else requests TC. The zero check comes first, so it wins over
			// forced online.
			string terminalDecision = "TC";
			if (_tagsObj.GetIntValue(TagsObject.Element.PinTryCount) == 0)
				terminalDecision = "AAC";
			else if (_tagsObj.GetBoolValue(TagsObject.Element.EmvForceOnline))
				terminalDecision = "ARQC";
			
			// If doTransaction fails, the method returns false before any polling starts.
			if (!Mp3DoTransaction(terminalDecision, B2Utilities.HexArrayToString(contactFlags, 0, contactFlags.Length)))
				return false;

            while (true)
            {
                // This loop has no timer. It ends on cancel, an error, a terminal state other than
                // transaction, card removal, or the do state.
                int waitEvent = WaitHandle.WaitAny(_internalPollingEvents, PollingInterval);
                switch ((PollingEvent)waitEvent)
                {
                    // Thread Cancelled
                    case PollingEvent.CancelThreadEvent:
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_FAILURE);
                        return false;
                }
                // Timeout - Poll Status Register
                GetStatusInfo status = Mp3GetStatus();
                if (status == null)
                {
                    return false;
                }
                else if (status.LastError == GetStatusInfo.ErrorCode.mp3Error_UserCancel)
                {
                    // A cancel pressed on the terminal is recorded as CARD_ENTRY_CANCELLED. Every
                    // other error becomes a read error.
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_CANCELLED);
                    return false;
                }
                else if (status.LastError != GetStatusInfo.ErrorCode.mp3Error_None)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);
                    return false;
                }
                else if (status.Terminal != GetStatusInfo.TerminalStatus.transaction)
                {
                    // Only the transaction state is accepted here, unlike EmvStart, which also
                    // accepted prompt.
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);
                    return false;
                }
                else if (status.ContactInserted == false)
                {
                    Mp3CancelTransaction();
                    _cardInserted = false;
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_REMOVED);
                    return false;
                }
                else if (status.Transaction == GetStatusInfo.TransactionStatus.@do)
                {
                    // In the do state, the cryptogram and the related risk data are fetched. A
                    // failed fetch returns false, leaving the kernel transaction open.
                    if (!Mp3GetTransactionData(new string[] { 
                        "8F",   // CA Public Key Index 
                        "95",   // TVR
                        "9B",   // New TSI
                        "5F36", // Transaction Currency Exponent (0x xY -> 10^-Y)
                        "9F02", // Transaction Amount, Authorized
                        "9F03", // Transaction Amount, Other
                        "9F08", // Application Version Number
                        "9F09", // Application Version Number
                        "9F0D", // Issuer Action Code (Default)
                        "9F0E", // Issuer Action Code (Denial)
                        "9F0F", // Issuer Action Code (Online)
                        "9F10", // Issuer Application Data
                        "9F1E", // Interface Device IFD Serial Number. Same as Device Info Tag 9F1E
                        "9F26", // Application Cryptogram  
                        "9F27", // New Cryptogram Information Data
                        "9F33", // Terminal Capabilities  
                        "9F34", // Cardholder Verification Results (New CVM)
                        "9F35", // Terminal Type  
                        "9F36", // ATC
                        "9F37", // Unpredictable number
                        "9F39", // POS Entry Mode
                        "9F41", // Transaction Sequence Counter
                        "9F42", // Application Currency Code
                        "9F6C", // Card Transaction Qualifiers
                        "9F6E", // Third Party Data from Card
                        "9F7C", // Issuer Proprietary Card Data                       
                        "DF53",
                        "DF54",
                        "DF55",
                        "DF56",
                        "DF57",
                        "DF58",
                        "DF59"
                        }))
                        return false;

                    // The cryptogram type comes from the stored 9F27 value.
                    byte cryptogramType = PTxCore.GetCryptogramType(_tagsObj.GetStringValue(TagsObject.Element.CryptogramInformationData));
                    if (cryptogramType == PTxCore.CryptogramType.TC ||
                        cryptogramType == PTxCore.CryptogramType.AAC)
                    {
                        // For TC or AAC, the outcome is final. endTransaction is sent with no host
                        // data, closing the kernel transaction here. An ARQC leaves it open for
                        // EmvFinish to send the host response.
                        if (!Mp3EndTransaction(true))
                            return false;
                    }       
                    // Returns true for every cryptogram type once the data fetch worked; the
                    // caller reads the type from the tags.
                    return true;
                }
            }
		}
		
		//--------------------------------------------------------------------------
		//
		public bool EmvFinish()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));
			
			// A zero PIN try count makes EmvExecute request AAC, which closes the transaction
			// there. EmvFinish treats that case as a call out of sequence and throws.
			if (_tagsObj.GetIntValue(TagsObject.Element.PinTryCount) == 0)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.METHOD_SEQUENCE_ERROR) + ": EmvFinish() Method");
			
			// Sends the host result to the kernel. Mp3EndTransaction builds it from
			// AuthorizationResult and the response tags.
			if (!Mp3EndTransaction(false))
				return false;

            while (true)
            {
                // Waits, with no timer, until the kernel reports end, then returns the result of
                // fetching the final tags.
                int waitEvent = WaitHandle.WaitAny(_internalPollingEvents, PollingInterval);
                switch ((PollingEvent)waitEvent)
                {
                    // Thread Cancelled
                    case PollingEvent.CancelThreadEvent:
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_FAILURE);
                        return false;
                }
                // Timeout - Poll Status Register
                GetStatusInfo status = Mp3GetStatus();
                if (status == null)
                {
                    return false;
                }
                else if (status.LastError != GetStatusInfo.ErrorCode.mp3Error_None)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);
                    return false;
                }
                else if (status.Terminal != GetStatusInfo.TerminalStatus.transaction)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);
                    return false;
                }
                else if (status.ContactInserted == false)
                {
                    Mp3CancelTransaction();
                    _cardInserted = false;
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_REMOVED);
                    return false;
                }
                else if (status.Transaction == GetStatusInfo.TransactionStatus.end)
                {
                    // After end, the final response code, TVR, TSI, cryptogram data and issuer
                    // script results are stored in the tags.
                    return Mp3GetTransactionData(new string[] { 
                        "8A",   // Authorization Response Code
                        "95",   // TVR
                        "9B",   // TSI
                        "9F26", // Application Cryptogram  
                        "9F27", // Cryptogram Information Data
                        "9F5B"  // Issuer Script Results
                        });
                }
            }
		}
		
		//--------------------------------------------------------------------------
		//
		public bool EmvCancel()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

            return Mp3CancelTransaction();
        }
		
		//--------------------------------------------------------------------------
		//
		public bool EmvRemoveCard(string text)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			// Returns true at once when no card is recorded as inserted, so callers can invoke
			// this after any outcome.
			if (!_cardInserted)
				return true;
				
			// The kernel transaction is cancelled before the remove-card text is shown.
			Mp3CancelTransaction();

            // A caller's text goes on the line above the remove-card message. A null or empty text
            // shows only the message.
            if (text != null && text.Length > 0)
                Mp3DisplayMessage(new string[] { text , Message.GetPINPadText(Message.PINPadMessageID.PleaseRemoveCard, _cardHolderLanguage)});
            else
                Mp3DisplayMessage(new string[] { Message.GetPINPadText(Message.PINPadMessageID.PleaseRemoveCard, _cardHolderLanguage) });

            // Every two seconds the timer fires, beeps and re-arms itself. There is no overall
            // limit: only removal, cancel or a failed status exchange ends the wait.
            StartPromptTimer(2);
            while (true)
            {
                int waitEvent = WaitHandle.WaitAny(_internalPollingEvents, PollingInterval);
                switch ((PollingEvent)waitEvent)
                {
                    // Timeout
                    case PollingEvent.PromptTimer:
                        // continue restarts the outer while loop, so status is not polled in the
                        // round in which the timer fired.
                        Mp3Beep();
                        StartPromptTimer(2);
                        continue;

                    // Thread Cancelled
                    case PollingEvent.CancelThreadEvent:
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_FAILURE);
                        return false;
                }
                // Timeout - Poll Status Register
                GetStatusInfo status = Mp3GetStatus();
                // A failed status exchange returns false and leaves _cardInserted set.
                if (status == null)
                {
                    return false;
                }
                else if (status.ContactInserted == false)
                {
                    // Seeing ContactInserted false is the only way to return true once a card was
                    // recorded as inserted.
                    _cardInserted = false;
                    return true;
                }
            }
        }

		//--------------------------------------------------------------------------
		//
		public bool CheckCardInserted()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}
		
		//--------------------------------------------------------------------------
		//
		public PINPadEvent GetSignatureCapture(string[] textLines)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}
		
		//--------------------------------------------------------------------------
		//
		public PINPadEvent GetOnlinePin(PinEntryPrompt promptType)
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}
		
		//--------------------------------------------------------------------------
		//
		public bool EmvVerifyOfflinePin()
		{
			if (!_open)
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DEVICE_NOT_OPEN));

			throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED));
		}



        /// <summary>
        /// Every Mp3 command helper follows this pattern: log, build a request with the next
        /// message id, send it, then wait for a reply. The helper returns false, null or an empty
        /// string when either step fails; Mp3RecvMessage has already logged the cause and set
        /// CardEntryMode.
        /// </summary>
        private bool Mp3Reset()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: reset Request");

            // Pre-incrementing gives this request a fresh id. Mp3RecvMessage compares the reply
            // against that same id.
            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("reset", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "reset Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "reset Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Logs every version field returned by the terminal, then stores major.minor as the
        /// firmware version tag.
        /// </summary>
        private string Mp3GetVersion()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: getVersion Request");

            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("getVersion", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "getVersion Command"))
                return String.Empty;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.GetVersionResponse>(CommandResponseTimeOutValue, "getVersion Response");
            if (mp3Response == null)
                return String.Empty;

            foreach (var entry in mp3Response.result)
                TriggerEventLog(EventLogArgs.Level.Debug, entry.Key + ": " + entry.Value);

            // Indexing throws KeyNotFoundException if the reply lacks major or minor, because the
            // dictionary indexer does not return a default.
            string version = mp3Response.result["major"] + "." + mp3Response.result["minor"];
            _tagsObj.SetStringValue(TagsObject.Element.BoardFirmwareVersion, version);

            return version;
        }

        /// <summary>
        /// Logs every info field, builds the driver's Model string from vendor and model, and
        /// returns the serial number, which it also stores as a tag.
        /// </summary>
        private string Mp3GetInfo()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: getInfo Request");

            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("getInfo", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "getInfo Command"))
                return String.Empty;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.GetInfoResponse>(CommandResponseTimeOutValue, "getInfo Response");
            if (mp3Response == null)
                return String.Empty;

            foreach (var entry in mp3Response.result)
                TriggerEventLog(EventLogArgs.Level.Debug, entry.Key + ": " + entry.Value);

            _driverProperties.Model = mp3Response.result["vendor"] + " " + mp3Response.result["model"];
            string serialNumber = mp3Response.result["serial"];
            _tagsObj.SetStringValue(TagsObject.Element.SerialNumber, serialNumber);
 
            return serialNumber;
        }

        /// <summary>
        /// Sends the lines as one list and splits long lines to fit the display width. Fewer than
        /// four input lines get an empty first line, which pushes the text down one row.
        /// </summary>
        private bool Mp3DisplayMessage(string[] textLines)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: displayMessage Request");

            var mp3Request = new ModularityMP3JsonProtocol.DisplayMessageRequest(++_mp3MessageId);
            mp3Request.@params = new List<List<string>>() { new List<string>() };

            // The blank line depends on the count of input lines, not on the count after
            // splitting. Two long input lines still get the blank line, even when they split into
            // four.
            if (textLines.Length < 4)
                mp3Request.@params[0].Add("");

            foreach (string line in textLines)
            {
                // Lines of 13 characters or fewer are sent unchanged.
                if (line.Length <= 13)
                {
                    mp3Request.@params[0].Add(line);
                } 
                else
                {
                    // The split pattern captures up to 13 characters followed by whitespace or the
                    // end of the text. For "Please insert your card", Regex.Split returns "",
                    // "Please insert", "", "your card", "", and removing the empty strings leaves
                    // two lines.
                    var lines = new List<string>(Regex.Split(line, @"(.{1,13})(?:\s|$)"));
                    lines.RemoveAll(string.IsNullOrEmpty);
                    mp3Request.@params[0].AddRange(lines);
                }
            }

            TriggerEventLog(EventLogArgs.Level.Debug, "textlines: " + string.Join(@"\n", textLines));

            if (!Mp3SendMessage<ModularityMP3JsonProtocol.DisplayMessageRequest>(mp3Request, "displayMessage Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "displayMessage Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Sends the local PC time, with its UTC offset, in round-trip format. It is the first
        /// configuration step in Initialize.
        /// </summary>
        private bool Mp3SetDateTime()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: setDateTime Request");
            
            var mp3Request = new ModularityMP3JsonProtocol.SetDateTimeRequest(++_mp3MessageId);
            string dateTime = DateTime.Now.ToString("o"); // ISO 8601, same as W3C XML ("2015-04-28T20:27:07.5304479-04:00")
            mp3Request.@params = new List<string>() { dateTime };
            TriggerEventLog(EventLogArgs.Level.Debug, "Params (ISO8601 Date & Time): " +  dateTime);

            if (!Mp3SendMessage<ModularityMP3JsonProtocol.SetDateTimeRequest>(mp3Request, "setDateTime Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "setDateTime Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        private bool Mp3ClearAID()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: clearAID Request");

            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("clearAID", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "clearAID Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "clearAID Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Sends one contact AID per request, wrapped in a list inside a list, with its selection,
        /// version, risk-management, TAC and default DOL settings copied from the configuration.
        /// </summary>
        private bool Mp3UpdateAID(PTxCoreConfigAid aid)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: updateAID Request");

            var mp3Request = new ModularityMP3JsonProtocol.UpdateAIDRequest(++_mp3MessageId);
            var mp3Params = new ModularityMP3JsonProtocol.UpdateAIDRequest.UpdateAIDParams();
            mp3Params.id = aid.AID;

            var mp3AidItem = new ModularityMP3JsonProtocol.UpdateAIDRequest.aidItem();
            mp3AidItem.name = aid.Name;
            mp3AidItem.partialSelection = aid.EnablePartialSelection;
            mp3AidItem.applicationVersion = aid.AppVersion;
            mp3AidItem.targetPercentage = aid.TargetPercentage;
            mp3AidItem.maximumTargetPercentage = aid.MaxTargetPercentage;
            mp3AidItem.floorLimit = aid.FloorLimit;

            mp3AidItem.TACDefault = aid.TACDefault;
            mp3AidItem.TACDenial = aid.TACDenial;
            mp3AidItem.TACOnline = aid.TACOnline;

            mp3AidItem.defaultTDOL = aid.DefaultTDOL;
            mp3AidItem.defaultDDOL = aid.DefaultDDOL;            
             
            mp3Params.appParams = mp3AidItem;
            
            var traceMessage = new List<string>();
            traceMessage.Add("name: " + mp3AidItem.name);
            traceMessage.Add("partialSelection: " + mp3AidItem.partialSelection);
            traceMessage.Add("applicationVersion: " + mp3AidItem.applicationVersion);
            traceMessage.Add("targetPercentage: " + mp3AidItem.targetPercentage);
            traceMessage.Add("maximumTargetPercentage: " + mp3AidItem.maximumTargetPercentage);
            traceMessage.Add("floorlimit: " + mp3AidItem.floorLimit);
            traceMessage.Add("TACDefault: " + mp3AidItem.TACDefault);
            traceMessage.Add("TACDenial: " + mp3AidItem.TACDenial);
            traceMessage.Add("TACOnline: " + mp3AidItem.TACOnline);
            traceMessage.Add("defaultTDOL: " + mp3AidItem.defaultTDOL);
            traceMessage.Add("defaultDDOL: " + mp3AidItem.defaultDDOL);
            TriggerEventLog(EventLogArgs.Level.Debug, traceMessage);

            // The params shape is a list holding one list of AID entries. Only a single AID is
            // ever placed in it.
            mp3Request.@params = new List<List<ModularityMP3JsonProtocol.UpdateAIDRequest.UpdateAIDParams>>() {
                    new List<ModularityMP3JsonProtocol.UpdateAIDRequest.UpdateAIDParams>() { mp3Params } };

            if (!Mp3SendMessage<ModularityMP3JsonProtocol.UpdateAIDRequest>(mp3Request, "updateAID Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "updateAID Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        private bool Mp3ClearContactlessAID()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: clearContactlessAID Request");

            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("clearContactlessAID", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "clearContactlessAID Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "clearContactlessAID Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Sends one contactless AID with its limits, TACs and mobile CVM settings. Partial
        /// selection is always enabled, and the merchant type is always 0.
        /// </summary>
        private bool Mp3UpdateContactlessAID(PTxCoreConfigContactlessAid aid)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: updateContactlessAID Request");
            
            var traceMessage = new List<string>();
            var mp3Request = new ModularityMP3JsonProtocol.UpdateContactlessAIDRequest(++_mp3MessageId);
            var mp3Params = new ModularityMP3JsonProtocol.UpdateContactlessAIDRequest.UpdateContactlessAIDParams();
            mp3Params.id = aid.AID;
            traceMessage.Add("AID: " + mp3Params.id);

            var mp3Item = new ModularityMP3JsonProtocol.UpdateContactlessAIDRequest.contactlessAidItem();
            mp3Item.name = aid.Name;
            mp3Item.partialSelection = true;
            mp3Item.transactionLimit = aid.ContactlessTransactionLimit;
            mp3Item.cvmRequiredLimit = aid.CvmRequiredLimit;
            mp3Item.floorLimit = aid.OfflineFloorLimit;
            // An empty application version is sent as a single space instead of an empty string.
            if (aid.AppVersion.Length > 0)
                mp3Item.applicationVersion = aid.AppVersion;
            else
                mp3Item.applicationVersion = " ";
            mp3Item.TACDefault = aid.TACDefault;
            mp3Item.TACDenial = aid.TACDenial;
            mp3Item.TACOnline = aid.TACOnline;
            mp3Item.merchantType = 0;    
            mp3Item.mobileDeviceCvm = aid.EnableMobileDeviceCvm;
            mp3Item.mobileDeviceLimit = aid.MobileDeviceContactlessTransactionLimit;
            mp3Params.appParams = mp3Item;         
            
            traceMessage.Add("name: " + mp3Item.name);
            traceMessage.Add("partialSelection: " + mp3Item.partialSelection);
            traceMessage.Add("transactionLimit: " + mp3Item.transactionLimit);
            traceMessage.Add("cvmRequiredLimit: " + mp3Item.cvmRequiredLimit);
            traceMessage.Add("floorLimit: " + mp3Item.floorLimit);            
            traceMessage.Add("applicationVersion: " + mp3Item.applicationVersion);
            traceMessage.Add("TACDefault: " + mp3Item.TACDefault);
            traceMessage.Add("TACDenial: " + mp3Item.TACDenial);
            traceMessage.Add("TACOnline: " + mp3Item.TACOnline);            
            traceMessage.Add("merchantType: " + mp3Item.merchantType);
            traceMessage.Add("mobileDeviceCvm: " + mp3Item.mobileDeviceCvm);       
            traceMessage.Add("mobileDeviceLimit: " + mp3Item.mobileDeviceLimit);
            TriggerEventLog(EventLogArgs.Level.Debug, traceMessage);

            mp3Request.@params = new List<List<ModularityMP3JsonProtocol.UpdateContactlessAIDRequest.UpdateContactlessAIDParams>>() {
                    new List<ModularityMP3JsonProtocol.UpdateContactlessAIDRequest.UpdateContactlessAIDParams>() { mp3Params } };

            if (!Mp3SendMessage<ModularityMP3JsonProtocol.UpdateContactlessAIDRequest>(mp3Request, "updateContactlessAID Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "updateContactlessAID Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Copies each parameter into a list of key and value pairs, logs it, and sends the whole
        /// list as the single params entry.
        /// </summary>
        private bool Mp3SetTerminalParameter(Dictionary<string, string> parameters)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: setTerminalParameter Request");
            var mp3Request = new ModularityMP3JsonProtocol.SetTerminalParameterRequest(++_mp3MessageId);
            mp3Request.@params = new List<List<KeyValuePair<string, string>>>();
			
			var keyValuePairs = new List<KeyValuePair<string, string>>();
            
            foreach (var param in parameters)
            {
                keyValuePairs.Add(new KeyValuePair<string, string>(param.Key, param.Value));
                TriggerEventLog(EventLogArgs.Level.Debug, param.Key + ": " + param.Value);
            }
			
			mp3Request.@params.Add(keyValuePairs);

            if (!Mp3SendMessage<ModularityMP3JsonProtocol.SetTerminalParameterRequest>(mp3Request, "setTerminalParameter Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "setTerminalParameter Response");
            if (mp3Response == null)
                return false;
            return true;
        }
		
		/// <summary>
		/// Each parameter becomes its own dictionary that also carries "type" set to cardBrand. For
		/// example, 9F33 with value X is sent as one entry holding 9F33 mapped to X and type mapped
		/// to the brand.
		/// </summary>
		private bool Mp3SetContactlessTerminalParameter(string cardBrand, Dictionary<string, string> parameters)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: setContactlessTerminalParameter Request");
            var mp3Request = new ModularityMP3JsonProtocol.SetContactlessTerminalParameterRequest(++_mp3MessageId);
            mp3Request.@params = new List<List<Dictionary<string, string>>>();
			
			var dictionaries = new List<Dictionary<string, string>>();
			
            foreach (var param in parameters)
			{
				dictionaries.Add(
                    new Dictionary<string,string>() { { param.Key, param.Value }, { "type", cardBrand } }
                ); 
			}

			mp3Request.@params.Add(dictionaries);
				
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.SetContactlessTerminalParameterRequest>(mp3Request, "setContactlessTerminalParameter Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "setContactlessTerminalParameter Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        private bool Mp3ClearCAKey()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: clearCAKey Request");

            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("clearCAKey", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "clearCAKey Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "clearCAKey Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Sends one CA public key under its RID, with its index, modulus, exponent, hash and
        /// expiry date.
        /// </summary>
        private bool Mp3UpdateCAKey(PTxCoreConfigCaKey emvKey)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: updateCAKey Request");

            var mp3Request = new ModularityMP3JsonProtocol.UpdateCAKeyRequest(++_mp3MessageId);
            var mp3Params = new ModularityMP3JsonProtocol.UpdateCAKeyRequest.UpdateCAKeyParams();
            mp3Params.rid = emvKey.RID;

            var mp3CaKeyItem = new ModularityMP3JsonProtocol.UpdateCAKeyRequest.caKeyItem();
            mp3CaKeyItem.index = emvKey.Index;
            mp3CaKeyItem.modulus = emvKey.Modulus;
            mp3CaKeyItem.exponent = emvKey.Exponent;
            mp3CaKeyItem.hash = emvKey.Hash;
            mp3CaKeyItem.expiryDate = emvKey.ExpiryDate;
            mp3Params.ca = mp3CaKeyItem;

            var traceMessage = new List<string>();
            traceMessage.Add("index: " + mp3CaKeyItem.index);
            // Only the first 20 characters of the modulus reach the log.
            traceMessage.Add("modulus: " + mp3CaKeyItem.modulus.Substring(0, 20) + "...");
            traceMessage.Add("exponent: " + mp3CaKeyItem.exponent);
            traceMessage.Add("hash: " + mp3CaKeyItem.hash);
            traceMessage.Add("expiryDate: " + mp3CaKeyItem.expiryDate);
            TriggerEventLog(EventLogArgs.Level.Debug, traceMessage);

            mp3Request.@params = new List<List<ModularityMP3JsonProtocol.UpdateCAKeyRequest.UpdateCAKeyParams>>() {
                    new List<ModularityMP3JsonProtocol.UpdateCAKeyRequest.UpdateCAKeyParams>() { mp3Params } };

            if (!Mp3SendMessage<ModularityMP3JsonProtocol.UpdateCAKeyRequest>(mp3Request, "updateCAKey Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "updateCAKey Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Requests values by name or tag, then stores each returned value under the tag at the
        /// same position. The response must keep the request order; extra entries on either side
        /// are ignored.
        /// </summary>
        private bool Mp3GetTransactionData(string[] requestedTags)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: getTransactionData Request");
            
            var mp3Request = new ModularityMP3JsonProtocol.GetTransactionDataRequest(++_mp3MessageId);
            mp3Request.@params = new List<List<string>>();
            mp3Request.@params.Add(new List<string>(requestedTags));

            TriggerEventLog(EventLogArgs.Level.Debug, "Requested Data: " + string.Join(",", requestedTags));
                        
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.GetTransactionDataRequest>(mp3Request, "getTransactionData Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.GetTransactionDataResponse>(CommandResponseTimeOutValue, "getTransactionData Response");
            // A missing reply or a missing result list returns false. An empty list returns true
            // without storing anything.
            if (mp3Response == null || mp3Response.result == null)
                return false;

            for (int i = 0; (i < requestedTags.Length && i < mp3Response.result.Count); i++)
            {
                // Null or empty values are skipped, so those tags keep whatever value they held
                // before the call.
                if (mp3Response.result[i] == null || mp3Response.result[i].Length == 0)
                    continue; 

                // Track 1 from either reader is stored, logged masked, and parsed right away.
                if (requestedTags[i] == "msrTrack1" || requestedTags[i] == "contactlessTrack1")
                {
                    _tagsObj.SetStringValue(TagsObject.Element.CardTrack1, mp3Response.result[i]);
                    TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel(TagsObject.Element.CardTrack1) + PciDss.MaskTrack1(mp3Response.result[i]));
                    ParseTrack1(mp3Response.result[i]);
                }
                else if (requestedTags[i] == "msrTrack2" || requestedTags[i] == "contactlessTrack2" || requestedTags[i] == "57")
                {
                    // Trim Any Chars above Max Length
                    var cardTrack2 = TrimT57Track2Data(mp3Response.result[i]);
                    _tagsObj.SetStringValue(TagsObject.Element.CardTrack2, cardTrack2);
                    TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel(TagsObject.Element.CardTrack2) + PciDss.MaskTrack2(cardTrack2));
                }
                else if (requestedTags[i] == "5A")
                {
                    // Tag 5A is trimmed by TrimT5AAppPan before it is stored as the application
                    // PAN, and it is logged masked.
                    var appPan = TrimT5AAppPan(mp3Response.result[i]);
                    _tagsObj.SetStringValue(TagsObject.Element.AppPan, appPan);
                    TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel(TagsObject.Element.AppPan) + PciDss.MaskPan(appPan));
                }
                else
                {
                    int tagId;
                    // The other names are read as hex numbers, so "9F02" becomes 0x9F02. Names
                    // such as "msrTrack3" fail to parse and are only logged as ignored.
                    if (int.TryParse(requestedTags[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out tagId))
                    {
                        // Only tag numbers defined in TagsObject.Element are stored. The enum
                        // values therefore act as the tag numbers.
                        if (Enum.IsDefined(typeof(TagsObject.Element), tagId))
                        {
                            if ((tagId == (int)TagsObject.Element.IssuerCountryCode) ||
                                (tagId == (int)TagsObject.Element.TransactionCurrencyCode) ||
                                (tagId == (int)TagsObject.Element.TerminalCountryCode) ||
                                (tagId == (int)TagsObject.Element.CurcyCodeAppPermitted))
                            {
                                // BERTLV Format is one length byte, trim off the length byte
                                var numericCode = mp3Response.result[i].Substring(1);
                                // The four numeric code tags lose their first character before
                                // storage. For example, "0840" is stored as "840".
                                _tagsObj.SetStringValue(tagId, numericCode);
                                TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel(tagId) + numericCode);
                            }
                            else if (tagId == (int)TagsObject.Element.EmvApplicationLabel)
                            {
                                // The application label arrives as hex. It is decoded with
                                // ISO-8859-n, where n is the CodePage tag, and a code page of zero
                                // or less becomes ISO-8859-1.
                                var codePage = _tagsObj.GetIntValue(TagsObject.Element.CodePage);
                                if (codePage <= 0)
								    codePage = 1;
                                    
                                var encoding = Encoding.GetEncoding("ISO-8859-" + codePage);
                                var appLabel = encoding.GetString(B2Utilities.StringToHexArray(mp3Response.result[i]));
                                _tagsObj.SetStringValue(tagId, appLabel);
                                TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel(tagId) + appLabel);
                            }
                            else
                            {
                                // Any other known tag is stored as received, logged, and logged
                                // again in extended form at the Debug3 level.
                                _tagsObj.SetStringValue(tagId, mp3Response.result[i]);
                                TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel(tagId) + mp3Response.result[i]);
                                TriggerEventLog(EventLogArgs.Level.Debug3, new TagsObject.TagItem((TagsObject.Element)tagId, mp3Response.result[i]).ToExtendedString());
                            }
                        }
                        else
                            TriggerEventLog(EventLogArgs.Level.Debug, String.Format(CultureInfo.InvariantCulture, "Ignored EMV Tag {0:X} Data: {1}", requestedTags[i], mp3Response.result[i]));
                    }
                    else
                        TriggerEventLog(EventLogArgs.Level.Debug, String.Format(CultureInfo.InvariantCulture, "Ignored EMV Tag {0:X}", requestedTags[i]));
                }
            }
            return true;
        }

        /// <summary>
        /// Builds startTransaction from the amount, cashback, currency, the enabled readers, the
        /// currency decimal places and the transaction type. It waits up to 10 seconds for the
        /// reply.
        /// </summary>
        private bool Mp3StartTransaction(bool enableMsr, bool enableEmv, bool enableContactless)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: startTransaction Request");

            var mp3Request = new ModularityMP3JsonProtocol.StartTransactionRequest(++_mp3MessageId);

            var amount = _tagsObj.GetStringValue(TagsObject.Element.InputAmount);
            var txnType = (PTxCore.TxnType)_tagsObj.GetIntValue(TagsObject.Element.TxnType);
            string txnTypeStr;

            // Credit, refunded-sale and void transaction types are all sent as type 20. Every
            // other transaction sends the TransactionType tag as two uppercase hex digits, so 9
            // becomes "09".
            if (txnType == PTxCore.TxnType.CREDIT || 
                txnType == PTxCore.TxnType.REFUNDED_SALE ||
                txnType == PTxCore.TxnType.VOID_SALE ||
                txnType == PTxCore.TxnType.VOID_REFUND ||
                txnType == PTxCore.TxnType.VOID_CREDIT)
                txnTypeStr = "20"; //Only Refund takes 20
            else
                txnTypeStr = _tagsObj.GetIntValue(TagsObject.Element.TransactionType).ToString("X2");
											
			mp3Request.@params = new List<List<KeyValuePair<string, string>>>();
			var keyValuePairs = new List<KeyValuePair<string, string>>();
			
			keyValuePairs.Add(new KeyValuePair<string, string>("amount", amount));
			
			// Cashback goes in as 9F03 only when it is above zero.
			if (_tagsObj.GetIntValue(TagsObject.Element.CashbackAmount) > 0)
				keyValuePairs.Add(new KeyValuePair<string, string>("9F03", _tagsObj.GetStringValue(TagsObject.Element.CashbackAmount)));
				
			// The currency code is sent as its plain decimal number.
			keyValuePairs.Add(new KeyValuePair<string, string>("currencyCode", ((int)_configObj.Merchant.CurrencyCode).ToString()));
			// The reader flags are sent as the lowercase strings "true" and "false".
			keyValuePairs.Add(new KeyValuePair<string, string>("useMSR", enableMsr.ToString().ToLower()));
			keyValuePairs.Add(new KeyValuePair<string, string>("useContact", enableEmv.ToString().ToLower()));
            keyValuePairs.Add(new KeyValuePair<string, string>("useContactless", enableContactless.ToString().ToLower()));
			// 5F36 carries the currency's decimal places as a decimal string.
			keyValuePairs.Add(new KeyValuePair<string, string>("5F36", LanguageUtils.GetCurrencyDecimalPlaces(_configObj.Merchant.CurrencyCode).ToString()));
			keyValuePairs.Add(new KeyValuePair<string, string>("9C", txnTypeStr));
			
			mp3Request.@params.Add(keyValuePairs);

            foreach (var param in mp3Request.@params[0])
                TriggerEventLog(EventLogArgs.Level.Debug, param.Key + ": " + param.Value);

            if (!Mp3SendMessage<ModularityMP3JsonProtocol.StartTransactionRequest>(mp3Request, "startTransaction Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseLongTimeOutValue, "startTransaction Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// The tvr argument is the flag bytes built by EmvExecute, sent under key 95 together with
        /// the terminal decision.
        /// </summary>
        private bool Mp3DoTransaction(string terminalDecision, string tvr)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: doTransaction Request");

            var mp3Request = new ModularityMP3JsonProtocol.DoTransactionRequest(++_mp3MessageId);
            mp3Request.@params = new List<List<KeyValuePair<string, string>>>();
            mp3Request.@params.Add( new List<KeyValuePair<string, string>>() 
                { 
                    new KeyValuePair<string, string>("terminalDecision", terminalDecision),
                    new KeyValuePair<string, string>("95", tvr)
                });

            foreach (var param in mp3Request.@params[0])
                TriggerEventLog(EventLogArgs.Level.Debug, param.Key + ": " + param.Value);

            if (!Mp3SendMessage<ModularityMP3JsonProtocol.DoTransactionRequest>(mp3Request, "doTransaction Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "doTransaction Response");
            if (mp3Response == null)
                return false;
            return true;
        }
		
		/// <summary>
		/// With cancel true, the params list is empty; EmvExecute uses this to close a transaction
		/// that already ended offline. With cancel false, the host result is sent.
		/// </summary>
		private bool Mp3EndTransaction(bool cancel)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: endTransaction Request");
            
            var mp3Request = new ModularityMP3JsonProtocol.EndTransactionRequest(++_mp3MessageId);
            mp3Request.@params = new List<List<KeyValuePair<string, string>>>();
            var keyValuePairs = new List<KeyValuePair<string, string>>();
            
            if (cancel == false)
            {
                // An AuthorizationResult of zero reports that the host could not be reached.
                // Otherwise the response code and issuer authentication data are sent.
                if (_tagsObj.GetIntValue(TagsObject.Element.AuthorizationResult) == 0)
                {
                    keyValuePairs.Add(new KeyValuePair<string, string>("onlineResponseFailure","true"));
                }
                else
                {	
                    keyValuePairs.Add(new KeyValuePair<string, string>("authorizationResponseCode", _tagsObj.GetStringValue(TagsObject.Element.AuthorizationResponseCode)));
                    keyValuePairs.Add(new KeyValuePair<string, string>("issuerAuthenticationData", _tagsObj.GetStringValue(TagsObject.Element.IssuerAuthenticationData)));
                    
                    // Issuer scripts are added under keys 71 and 72 only when they are present.
                    var issuerScript1 = _tagsObj.GetStringValue(TagsObject.Element.IssuerScript1);
                    if (issuerScript1 != null && issuerScript1.Length > 0)
                        keyValuePairs.Add(new KeyValuePair<string, string>("71", issuerScript1));
                    
                    var issuerScript2 = _tagsObj.GetStringValue(TagsObject.Element.IssuerScript2);
                    if (issuerScript2 != null && issuerScript2.Length > 0)
                        keyValuePairs.Add(new KeyValuePair<string, string>("72", issuerScript2));
                }
            }
            mp3Request.@params.Add(keyValuePairs);

            foreach (var param in mp3Request.@params[0])
                TriggerEventLog(EventLogArgs.Level.Debug, param.Key + ": " + param.Value);

			if (!Mp3SendMessage<ModularityMP3JsonProtocol.EndTransactionRequest>(mp3Request, "endTransaction Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "endTransaction Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        private bool Mp3ClearScreen()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: clearScreen Request");

            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("clearScreen", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "clearScreen Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "clearScreen Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Sends getStatus, merges the returned dictionaries into one, and parses the fields. The
        /// result is null when the exchange fails.
        /// </summary>
        private GetStatusInfo Mp3GetStatus()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: getStatus Request");
            
            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("getStatus", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "getStatus Command"))
                return null;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.GetStatusResponse>(CommandResponseTimeOutValue, "getStatus Response");
            if (mp3Response == null)
                return null;

            // Dictionary.Add throws ArgumentException if the same key appears in two of the
            // returned dictionaries.
            var mp3Result = new Dictionary<string, string>();
            foreach (var statusItem in mp3Response.result)
            {
                foreach (KeyValuePair<string, string> entry in statusItem)
                {
                    // A nonzero lastError is logged with the extra flag also passed on the other
                    // error logs in this class. Either way, the numeric value is shown next to its
                    // enum name.
                    mp3Result.Add(entry.Key, entry.Value);
                    if (entry.Key == "lastError")
                    {
                        if (entry.Value != "0")
                            TriggerEventLog(EventLogArgs.Level.Debug, String.Format(CultureInfo.InvariantCulture, "{0}: {1} - {2}", entry.Key, entry.Value, (GetStatusInfo.ErrorCode)Convert.ToInt16(entry.Value)), true);
                        else
                            TriggerEventLog(EventLogArgs.Level.Debug, String.Format(CultureInfo.InvariantCulture, "{0}: {1} - {2}", entry.Key, entry.Value, (GetStatusInfo.ErrorCode)Convert.ToInt16(entry.Value)));
                    }
                    else
                        TriggerEventLog(EventLogArgs.Level.Debug, String.Format(CultureInfo.InvariantCulture, "{0}: {1}", entry.Key, entry.Value));
                }
     
            }

            GetStatusInfo mp3Status = new GetStatusInfo();
            // Enum.Parse takes the member name; a missing key throws KeyNotFoundException, and an
            // unknown name throws ArgumentException. Either exception escapes the polling loop.
            mp3Status.Terminal = (GetStatusInfo.TerminalStatus)Enum.Parse(typeof(GetStatusInfo.TerminalStatus), mp3Result["terminal"]);
            mp3Status.Transaction = (GetStatusInfo.TransactionStatus)Enum.Parse(typeof(GetStatusInfo.TransactionStatus), mp3Result["transaction"]);
            mp3Status.UI = (GetStatusInfo.UIStatus)Enum.Parse(typeof(GetStatusInfo.UIStatus), mp3Result["ui"]);
            // lastError is numeric, so it is converted and cast instead of parsed by name.
            mp3Status.LastError = (GetStatusInfo.ErrorCode)Convert.ToInt16(mp3Result["lastError"]);
            // bool.Parse accepts "true" and "false" in any case and throws FormatException for any
            // other text.
            mp3Status.MsrSwiped = bool.Parse(mp3Result["msrSwiped"]);
            mp3Status.ContactInserted = bool.Parse(mp3Result["contactInserted"]);
            mp3Status.ContactlessInField = bool.Parse(mp3Result["contactlessInField"]);
            mp3Status.ErrorDevice = mp3Result["errorDevice"];
            
            return mp3Status;
        }

        /// <summary>
        /// Shows the text lines with the chosen keys. Passing both true sends the keys "enter" and
        /// then "cancel".
        /// </summary>
        private bool Mp3DisplayPrompt(string[] textLines, bool enableOk, bool enableCancel)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: displayPrompt Request");

            var mp3Request = new ModularityMP3JsonProtocol.DisplayPromptRequest(++_mp3MessageId);
            mp3Request.@params = new List<ModularityMP3JsonProtocol.DisplayPromptRequest.promptItem>();

            var promptItem = new ModularityMP3JsonProtocol.DisplayPromptRequest.promptItem();
            promptItem.messages = new List<string>(textLines);
            promptItem.keys = new List<string>();
            if (enableOk)
                promptItem.keys.Add("enter");
            if (enableCancel)
                promptItem.keys.Add("cancel");
            
            mp3Request.@params.Add(promptItem);
            TriggerEventLog(EventLogArgs.Level.Debug, "messages: " + string.Join("\\n", promptItem.messages));
            TriggerEventLog(EventLogArgs.Level.Debug, "keys: " + string.Join(",", promptItem.keys));
            
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.DisplayPromptRequest>(mp3Request, "displayPrompt Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "displayPrompt Response");
            if (mp3Response == null)
                return false;
            return true;
        }

		private bool Mp3CancelTransaction()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: cancelTransaction Request");

            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("cancelTransaction", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "cancelTransaction Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "cancelTransaction Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Reads the key that ended a prompt: enter becomes Yes, and cancel becomes Clear with
        /// CARD_ENTRY_CANCELLED recorded. Any other result, or a failed exchange, becomes Cancel.
        /// </summary>
        private PINPadEvent Mp3GetUserInput()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: getUserInput Request");

            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("getUserInput", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "getUserInput Command"))
                return PINPadEvent.Cancel;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.GetUserInputResponse>(CommandResponseTimeOutValue, "getUserInput Response");
            if (mp3Response == null)
                return PINPadEvent.Cancel;

            TriggerEventLog(EventLogArgs.Level.Debug, "result: " + mp3Response.result);
            switch (mp3Response.result)
            {
                case "enter":
                    return PINPadEvent.Yes; // Same value as Enter

                case "cancel":
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_CANCELLED);
                    return PINPadEvent.Clear; // General cancel value
            }
            return PINPadEvent.Cancel;
        }

        /// <summary>
        /// Opens a stream of the given type. Download passes "application".
        /// </summary>
        private bool Mp3StartStream(string downloadType)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: startStream Request");

            var mp3Request = new ModularityMP3JsonProtocol.StartStreamRequest(++_mp3MessageId);
            mp3Request.@params = new List<string>() { downloadType };

            if (!Mp3SendMessage<ModularityMP3JsonProtocol.StartStreamRequest>(mp3Request, "startStream Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "startStream Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Sends one base64 block. Download sends them in file order.
        /// </summary>
        private bool Mp3AppendStream(string dataBlock)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: appendStream Request");

            var mp3Request = new ModularityMP3JsonProtocol.AppendStreamRequest(++_mp3MessageId);
            mp3Request.@params = new List<string>() { dataBlock };

            if (!Mp3SendMessage<ModularityMP3JsonProtocol.AppendStreamRequest>(mp3Request, "appendStream Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "appendStream Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        private bool Mp3EndStream()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: endStream Request");

            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("endStream", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "endStream Command"))
                return false;

            // The 30-second reply timeout gives the terminal time to finish processing the whole
            // image.
            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseExtraLongTimeOutValue, "endStream Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Sends a title and its entries. The terminal numbers the entries from zero in the order
        /// given.
        /// </summary>
        private bool Mp3DisplayMenu(string title, string[] menuItems)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: displayMenu Request");

            var mp3Request = new ModularityMP3JsonProtocol.DisplayMenuRequest(++_mp3MessageId);
            mp3Request.@params = new List<ModularityMP3JsonProtocol.DisplayMenuRequest.DisplayMenuParams>();

            var mp3Param = new ModularityMP3JsonProtocol.DisplayMenuRequest.DisplayMenuParams();
            mp3Param.title = title;
            mp3Param.entries = new List<string>(menuItems); 

            mp3Request.@params.Add(mp3Param);
            TriggerEventLog(EventLogArgs.Level.Debug, "Title: " + mp3Param.title);
            TriggerEventLog(EventLogArgs.Level.Debug, "Entries: " + string.Join("/", mp3Param.entries));

            if (!Mp3SendMessage<ModularityMP3JsonProtocol.DisplayMenuRequest>(mp3Request, "displayMenu Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "displayMenu Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Digits 0 to 6 become PINPadEvent.Credit plus the digit, so "0" is Credit and "1" is
        /// Credit plus one. Cancel becomes Clear, and any other reply becomes Cancel.
        /// </summary>
        private PINPadEvent Mp3GetMenuSelection()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: getMenuSelection Request");

            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("getMenuSelection", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "getMenuSelection Command"))
                return PINPadEvent.Cancel;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.GetMenuSelectionResponse>(CommandResponseTimeOutValue, "getMenuSelection Response");
            if (mp3Response == null)
                return PINPadEvent.Cancel;

            TriggerEventLog(EventLogArgs.Level.Debug, "result: " + mp3Response.result);
            switch (mp3Response.result)
            {
                case "0":
                case "1":
                case "2":
                case "3":
                case "4":
                case "5":
                case "6":
                    return (PINPadEvent)(int.Parse(mp3Response.result) + (int)PINPadEvent.Credit);

                case "cancel":
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_CANCELLED);
                    return PINPadEvent.Clear; // General cancel value
            }
            // A result outside the listed digits, such as "7", falls through to here as Cancel.
            return PINPadEvent.Cancel;
        }

        /// <summary>
        /// A single beep. Callers ignore the result.
        /// </summary>
        private bool Mp3Beep()
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: beep Request");
            
            var mp3Request = new ModularityMP3JsonProtocol.RequestBase("beep", ++_mp3MessageId);
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.RequestBase>(mp3Request, "beep Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "beep Response");
            if (mp3Response == null)
                return false;
            return true;
        }

        private bool Mp3SetLocale(PTxCore.Language language)
        {
            TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: setLocale Request");

            var mp3Request = new ModularityMP3JsonProtocol.SetLocaleRequest(++_mp3MessageId);
            mp3Request.@params = new List<string>();
            // Hebrew selects he_IL; every other language falls back to en_US.
            if (language == PTxCore.Language.HEBREW)
                mp3Request.@params.Add("he_IL");
            else
                mp3Request.@params.Add("en_US");
            
            if (!Mp3SendMessage<ModularityMP3JsonProtocol.SetLocaleRequest>(mp3Request, "setLocale Command"))
                return false;

            var mp3Response = Mp3RecvMessage<ModularityMP3JsonProtocol.ResponseBase>(CommandResponseTimeOutValue, "setLocale Response");
            if (mp3Response == null)
                return false;
            return true;
        }
		
		//--------------------------------------------------------------------------
		//
        private bool CardEntryPrompt(bool enableEmv, bool enableContactless)
        {
            // Starts a kernel transaction and shows an amount prompt with only a cancel key. The
            // reader set depends on the flags: magnetic only, magnetic plus contact, or all three.
            // If the prompt fails, the transaction just started is cancelled.
            if (!enableEmv)
            {
                if (!Mp3StartTransaction(true, false, false))
                    return false;

                string[] displayMessages = new string[] {
                                GetTransactionString(),
                                GetAmountString(_tagsObj.GetIntValue(TagsObject.Element.InputAmount)),
						        Message.GetPINPadText(Message.PINPadMessageID.SwipeCard, _cardHolderLanguage) };

                if (!Mp3DisplayPrompt(displayMessages, false, true))
                {
                    Mp3CancelTransaction();
                    return false;
                }
            }
            else if (!enableContactless)
            {
                // Contact without contactless also keeps the magnetic reader on, so a swipe is
                // still accepted.
                if (!Mp3StartTransaction(true, true, false))
                    return false;

                string[] displayMessages = new string[] {
                                    GetTransactionString(),
                                    GetAmountString(_tagsObj.GetIntValue(TagsObject.Element.InputAmount)),
						            Message.GetPINPadText(Message.PINPadMessageID.PleaseInsertCard, _cardHolderLanguage) };

                if (!Mp3DisplayPrompt(displayMessages, false, true))
                {
                    Mp3CancelTransaction();
                    return false;
                }
            }
            else
            {
                // With every reader on, the prompt shows four lines: transaction, amount, the
                // tap-insert-swipe text and the swipe text.
                if (!Mp3StartTransaction(true, true, true))
                    return false;

                string[] displayMessages = new string[] {
                                        GetTransactionString(),
                                        GetAmountString(_tagsObj.GetIntValue(TagsObject.Element.InputAmount)),
						                Message.GetPINPadText(Message.PINPadMessageID.PleaseTapInsertSwipeCard, _cardHolderLanguage),
                                        Message.GetPINPadText(Message.PINPadMessageID.SwipeCard, _cardHolderLanguage) };

                if (!Mp3DisplayPrompt(displayMessages, false, true))
                {
                    Mp3CancelTransaction();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shows the transaction and amount with enter and cancel keys, then polls the same way as
        /// DisplayText. It returns Yes only when the cardholder presses enter.
        /// </summary>
        private PINPadEvent PromptAmountConfirmation()
        {
            string[] displayMessages = new string[] {
				GetTransactionString(),
				GetAmountConfirmationString()
			};

            if (!Mp3DisplayPrompt(displayMessages, true, true))
                return PINPadEvent.Cancel;

            StartPromptTimer(_configObj.Terminal.StandardEntryTimeout);
            while (true)
            {
                int waitEvent = WaitHandle.WaitAny(_internalPollingEvents, PollingInterval);
                switch ((PollingEvent)waitEvent)
                {
                    // Timeout
                    case PollingEvent.PromptTimer:
                        StopPromptTimer();
                        Mp3ClearScreen();
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, ENTRY_TIMEOUT);
                        return PINPadEvent.Timeout;

                    // Thread Cancelled
                    case PollingEvent.CancelThreadEvent:
                        StopPromptTimer();
                        Mp3ClearScreen();
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_ENTRY_FAILURE);
                        return PINPadEvent.Clear;
                }
                // Timeout - Poll Status Register
                GetStatusInfo status = Mp3GetStatus();
                if (status == null)
                {
                    StopPromptTimer();
                    Mp3ClearScreen();
                    return PINPadEvent.Cancel;
                }
                else if (status.Terminal != GetStatusInfo.TerminalStatus.prompt)
                {
                    StopPromptTimer();
                    Mp3ClearScreen();
                    // The screen is cleared before the key is read. EmvExecute goes on only when
                    // this returns Yes.
                    return Mp3GetUserInput();
                }

            }
        }
		
		//--------------------------------------------------------------------------
		//
		private void StartPromptTimer(double interval)
        {
            // Resetting first drops any signal left by an earlier timeout, so a stale elapse
            // cannot end the new wait at once.
            _internalPollingEvents[(int)PollingEvent.PromptTimer].Reset();
            // The interval is given in seconds. For example, 30 becomes 30000 ms.
            _promptTimer.Interval = interval * 1000;
            _promptTimer.Start();
        }

        /// <summary>
        /// Disabling the timer stops any further elapse. A signal already raised stays set until
        /// the next StartPromptTimer resets it or a wait consumes it.
        /// </summary>
        private void StopPromptTimer()
        {
            _promptTimer.Stop();
            _promptTimer.Enabled = false;
        }
                        
        //--------------------------------------------------------------------------
        //
        private void PromptTimeoutEvent(Object obj, ElapsedEventArgs e)
        {
            // Disabling the timer turns it into a one-shot, even though System.Timers.Timer
            // repeats by default.
            _promptTimer.Enabled = false;
            _internalPollingEvents[(int)PollingEvent.PromptTimer].Set();
        }
	
        /// <summary>
        /// Frames the JSON as STX 0x02, a two-byte big-endian length, the JSON, a two-byte CRC16
        /// and ETX 0x03. Known comms failures return false and set CardEntryMode where they apply,
        /// while a general error rethrows its inner exception.
        /// </summary>
        private bool Mp3SendMessage<T>(T mp3Request, string traceMessage) where T : ModularityMP3JsonProtocol.RequestBase
        {
            try
            {
                TriggerEventLog(EventLogArgs.Level.Debug, "id: " + mp3Request.id);
                
                var jsonMessageBytes = ModularityMP3JsonProtocol.ToJson(mp3Request);
                // For 300 JSON bytes, the length bytes are 1 and 44, because 300 / 256 = 1 and 300
                // % 256 = 44.
                List<byte> frameBytes = new List<byte>() { 0x02, (byte)(jsonMessageBytes.Length / 256), (byte)(jsonMessageBytes.Length % 256) };
                frameBytes.AddRange(jsonMessageBytes);
                // The CRC covers the length bytes and the JSON but not STX. Mp3RecvMessage checks
                // the same range on replies.
                int crcValue = ModularityMP3JsonProtocol.CalculateCRC16(frameBytes.ToArray(), 1, frameBytes.Count - 1);
                frameBytes.Add((byte)(crcValue / 256));
                frameBytes.Add((byte)(crcValue % 256));
                frameBytes.Add(0x03);
                
                // Sending does not wait for the reply. The caller must call Mp3RecvMessage next so
                // the reply can be matched to the current id.
                _deviceComms.Send(frameBytes.ToArray(), frameBytes.Count, traceMessage);
                return true;
            }
            catch (UnexpectedResponseException)
            {
                // This exception returns false without logging or setting the entry mode.
                return false;
            }
            catch (DeviceCommsBase.CommandTimeoutException)
            {
                // A send timeout records DEVICE_TIMEOUT.
                _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, DEVICE_TIMEOUT);
                TriggerEventLog(EventLogArgs.Level.Debug, "RecvAck - Timeout, No Character Received", true);
                return false;
            }
            catch (DeviceCommsBase.ReceiveCancelledException)
            {
                // A cancelled send returns false without changing the entry mode.
                TriggerEventLog(EventLogArgs.Level.Debug, "SendMessage - Thread Cancelled");
                return false;
            }
            catch (DeviceCommsBase.SystemTimeoutException)
            {
                _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, DEVICE_TIMEOUT);
                TriggerEventLog(EventLogArgs.Level.Debug, "SendMessage - System Timeout", true);
                return false;
            }
            catch (DeviceCommsBase.GeneralErrorException e)
            {
                // A general comms error records DEVICE_ERROR and then rethrows the inner
                // exception, so the caller gets an exception rather than false.
                _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, DEVICE_ERROR);
                TriggerEventLog(EventLogArgs.Level.Debug, "SendMessage - Error: " + e.InnerException.ToString(), true);
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Reads frames until one passes the framing checks. That frame is then checked for CRC,
        /// JSON-RPC version, id and error field, and any failure returns null after setting
        /// CardEntryMode.
        /// </summary>
        private T Mp3RecvMessage<T>(double commandTimeoutValue, string traceMessage) where T: class
        {
            if (traceMessage.Length > 0)
                TriggerEventLog(EventLogArgs.Level.Info, "ModularityMP3: " + traceMessage);

            while (true)
            {
                try
                {
                    // Receive is given the command timeout in milliseconds. When it times out, the
                    // exception is handled below and null is returned.
                    var responseBytes = _deviceComms.Receive(commandTimeoutValue);
                    // A frame of six bytes or fewer has no room for JSON, and a frame without STX
                    // at the start and ETX at the end is not complete. In both cases the loop
                    // calls Receive again without removing anything from the buffer.
                    if (responseBytes.Length <= 6)
                        continue;
                    if (responseBytes[0] != 0x02 || responseBytes[responseBytes.Length - 1] != 0x03)
                        continue;

                    // A frame is removed from the receive buffer only after its start and end
                    // bytes check out.
                    _deviceComms.RemoveFromReceiveBuffer(responseBytes.Length, traceMessage);

                    // For a 306-byte frame, the CRC covers bytes 1 to 302, that is, the length
                    // bytes plus 300 JSON bytes. It is compared with bytes 303 and 304.
                    int crcValue = ModularityMP3JsonProtocol.CalculateCRC16(responseBytes, 1, responseBytes.Length - 4);
                    if (responseBytes[responseBytes.Length - 3] != crcValue / 256 || responseBytes[responseBytes.Length - 2] != crcValue % 256)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);
                        TriggerEventLog(EventLogArgs.Level.Debug, "RecvMessage - Incorrect CRC16 Value", true);
                        return default(T);  // null
                    }

                    // The JSON is the frame minus STX, the two length bytes, the two CRC bytes and
                    // ETX, which is six bytes in all.
                    var jsonBytes = new byte[responseBytes.Length - 6];
                    Array.Copy(responseBytes, 3, jsonBytes, 0, responseBytes.Length - 6);

                    //  Retrieve Generic Response
                    T mp3GenericResponse = ModularityMP3JsonProtocol.FromJson<T>(jsonBytes);
                    // The same bytes are parsed a second time as ResponseBase, to read the id,
                    // version and error fields common to every reply.
                    ModularityMP3JsonProtocol.ResponseBase mp3Response = ModularityMP3JsonProtocol.FromJson<ModularityMP3JsonProtocol.ResponseBase>(jsonBytes);
                    TriggerEventLog(EventLogArgs.Level.Debug, "id: " + mp3Response.id);
                    if (mp3Response.jsonrpc != ModularityMP3JsonProtocol.jsonrpcVersion)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);
                        TriggerEventLog(EventLogArgs.Level.Debug, "RecvMessage - Incorrect jsonrpc version", true);
                        return default(T);  // null
                    }

                    // A reply whose id differs from the last request sent is rejected, which keeps
                    // a late reply from being taken for the current command.
                    if (mp3Response.id != _mp3MessageId)
                    {
                        TriggerEventLog(EventLogArgs.Level.Debug, "RecvMessage - id mismatch", true);
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);
                        return default(T);  // null
                    }

                    // A JSON-RPC error object makes the call fail, even when the frame and id are
                    // valid.
                    if (mp3Response.error != null)
                    {
                        TriggerEventLog(EventLogArgs.Level.Debug, String.Format(CultureInfo.InvariantCulture, "Error: {0} - {1}", mp3Response.error.code, mp3Response.error.message), true);
                        _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, CARD_READ_ERROR);
                        return default(T);  // null
                    }

                    // Return Specific Response
                    return mp3GenericResponse;
                }
                catch (DeviceCommsBase.CommandTimeoutException)
                {
                    // No reply before the timeout records DEVICE_TIMEOUT.
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, DEVICE_TIMEOUT);
                    TriggerEventLog(EventLogArgs.Level.Debug, "RecvMessage - Timeout, No Response Received", true);
                    return default(T);  // null
                }
                catch (DeviceCommsBase.ReceiveCancelledException)
                {
                    // A cancelled receive pauses half a second before returning null, without
                    // changing the entry mode.
                    TriggerEventLog(EventLogArgs.Level.Debug, "RecvMessage - Thread Cancelled");
                    PINPadBase.Sleep(500);
                    return default(T);  // null
                }
                catch (DeviceCommsBase.SystemTimeoutException)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, DEVICE_TIMEOUT);
                    TriggerEventLog(EventLogArgs.Level.Debug, "RecvMessage - System Timeout", true);
                    PINPadBase.Sleep(500);
                    return default(T);  // null
                }
                catch (DeviceCommsBase.GeneralErrorException e)
                {
                    // A general comms error records DEVICE_ERROR and rethrows the inner exception,
                    // as Mp3SendMessage does.
                    _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, DEVICE_ERROR);
                    TriggerEventLog(EventLogArgs.Level.Debug, "RecvMessage - Error: " + e.InnerException.ToString(), true);
                    throw e.InnerException;
                }
            }
        }

	}
}
