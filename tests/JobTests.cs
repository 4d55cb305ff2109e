/*
 * Each test drives the ModularityMP3 driver through IPINPad against a scripted pad from
 * PadSession, then checks three things: what the call returned, what it wrote into the session's
 * TagsObject, and what the pad recorded (method calls, screen lines and loaded parameters). The
 * script given to PadSession.Start is JSON written with single quotes. It decides the pad's
 * answers, such as the key pressed, the menu entry picked or the card presented. Each session sits
 * in a using block, so Dispose closes the driver and stops the pad even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.Modularity;
using Xunit;

namespace ModularityMP3.Tests
{
    /// <summary>
    /// One test a job of the driver, through IPINPad to the pad stand-in.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Expected exception messages are compared with the operator text for an id rather than
        /// with literal wording, so the tests follow whatever text Message holds.
        /// </summary>
        private static string Text(Message.OperatorMessageID id)
        {
            return Message.GetOperatorText(id);
        }

        [Fact]
        public void OpenTalksOverEthernetAndCloseSavesTheModel()
        {
            // The pad reports vendor Acme and model MP3X. The Model check below runs after Dispose
            // has called Close, and expects the two joined by one space.
            using (var session = PadSession.Start("{'vendor':'Acme','model':'MP3X'}"))
            {
                session.Driver.GetSerialNumber();
                // Assert.Contains on a collection matches a whole element, so this needs a
                // recorded call named exactly getInfo.
                Assert.Contains("getInfo", session.Pad.Methods);
            }
            Assert.Equal("Acme MP3X", ModularityMP3PINPad.GetDriverConfigObject().Model);

            var config = PadSession.MakeConfig(0);
            // 99 is cast to the enum without being one of its named members, so Open must refuse
            // it as an unsupported connection type rather than take any branch.
            config.PINPad.ConnectionType = (PTxCore.DeviceConnectionType)99;
            var error = Assert.Throws<PTxCoreException>(() => new ModularityMP3PINPad(config, new TagsObject()).Open());
            Assert.Equal(Text(Message.OperatorMessageID.UNSUPPORTED_CONNECTION_TYPE), error.Message);

            // The serial and USB branches run as far as this machine allows.
            config.PINPad.ConnectionType = PTxCore.DeviceConnectionType.SerialPort;
            config.PINPad.SerialCommPort = "/dev/no-such-pad";
            // A port name that names no device is expected to make Open throw an IOException, not
            // a PTxCoreException.
            Assert.Throws<IOException>(() => new ModularityMP3PINPad(config, new TagsObject()).Open());
            config.PINPad.ConnectionType = PTxCore.DeviceConnectionType.Usb;
            // The USB branch is expected to stop at DllNotFoundException, which is raised when a
            // native library it loads cannot be found.
            Assert.Throws<DllNotFoundException>(() => new ModularityMP3PINPad(config, new TagsObject()).Open());
        }

        [Fact]
        public void GetSerialNumberReadsSerialAndFirmware()
        {
            // The expected firmware version 3.7 is the pad's major and minor joined with a dot.
            // The serial is both returned and stored in the SerialNumber tag.
            using (var session = PadSession.Start("{'serial':'SN-42','major':'3','minor':'7'}"))
            {
                Assert.Equal("SN-42", session.Driver.GetSerialNumber());
                Assert.Equal("SN-42", session.Tags.GetStringValue(TagsObject.Element.SerialNumber));
                Assert.Equal("3.7", session.Tags.GetStringValue(TagsObject.Element.BoardFirmwareVersion));
            }
        }

        [Fact]
        public void InitializeLoadsThePadAndSkipsUnusableKeys()
        {
            // The empty script leaves every pad answer at its default, so what the pad holds after
            // Initialize comes from MakeConfig.
            using (var session = PadSession.Start("{}"))
            {
                Assert.True(session.Driver.Initialize());
                var pad = session.Pad;
                Assert.NotNull(pad.DateTimeText);
                Assert.Equal("en_US", pad.Locale);
                // Both contact AIDs of MakeConfig are expected; they are sorted here so the order
                // of the pad's map is not relied on.
                Assert.Equal(new[] { "A0000000031010", "A0000000041010" }, pad.Aids.Keys.OrderBy(x => x));
                // All three contactless AIDs configured in MakeConfig are expected.
                Assert.Equal(3, pad.ContactlessAids.Count);
                // MakeConfig's country code 840 is expected as the four-digit 0840 under tag 9F1A.
                Assert.Equal("0840", pad.TerminalParameters["9F1A"]);
                // Contactless parameters are kept per scheme. AMEX, the AID with
                // EnableMobileDeviceCvm set, is expected with 9F33 E0E8C8, while Mastercard keeps
                // the E068C8 configured for contactless.
                Assert.Equal("E0E8C8", pad.ContactlessTerminalParameters["amex"]["9F33"]);
                Assert.Equal("E068C8", pad.ContactlessTerminalParameters["mastercard"]["9F33"]);
                Assert.Equal("36000000", pad.ContactlessTerminalParameters["visa"]["9F66"]);
                // Of the three CA keys in MakeConfig, only the first is expected to reach the pad,
                // named by its RID and index joined with a slash.
                Assert.Equal(new[] { "A000000003/92" }, pad.CaKeys.Keys);
            }
        }

        [Fact]
        public void DownloadStreamsTheFileThenResets()
        {
            // Random with the fixed seed 7 makes the 2000-byte image the same on every run.
            string image = Path.GetTempFileName(), received = Path.GetTempFileName();
            byte[] data = new byte[2000];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(image, data);
            // downloadTo tells the pad where to write what it receives. Backslashes are doubled so
            // a Windows temp path stays valid inside the JSON string.
            using (var session = PadSession.Start("{'downloadTo':'" + received.Replace("\\", "\\\\") + "'}"))
            {
                Assert.True(session.Driver.Download(image, true));
                Assert.Equal(data, File.ReadAllBytes(received));
                // The 2000 bytes are expected to arrive in three appendStream calls, with reset as
                // the last call. If the chunks have one fixed size, three calls for 2000 bytes put
                // that size between 667 and 999 bytes.
                Assert.Equal(3, session.Pad.Methods.Count(m => m == "appendStream"));
                Assert.Equal("reset", session.Pad.Methods.Last());

                // A missing file is expected to give false rather than an exception.
                Assert.False(session.Driver.Download(image + ".missing", true));
            }
        }

        [Fact]
        public void DisplayTextShowsTextAndWaitsForAKey()
        {
            // This script answers any wait for a key with enter.
            using (var session = PadSession.Start("{'key':'enter'}"))
            {
                // With the wait flag false, the call returns None without asking for a key. A
                // message id is shown as its text, here Please wait.
                Assert.Equal(PINPadEvent.None, session.Driver.DisplayText("Hello", false));
                Assert.Contains("Hello", session.Pad.Screen);
                Assert.Equal(PINPadEvent.None, session.Driver.DisplayText(Message.PINPadMessageID.PleaseWait, false));
                Assert.Contains("Please wait", session.Pad.Screen);
                // When the call waits, the enter key is expected to come back as PINPadEvent.Yes.
                Assert.Equal(PINPadEvent.Yes, session.Driver.DisplayText("Press a key", true));
                Assert.True(session.Driver.DisplayWelcomeScreen());
                // The screen lines joined with spaces start with a space, so the welcome screen's
                // first line is empty.
                Assert.Equal(" Insert or swipe card", string.Join(" ", session.Pad.Screen));
                Assert.True(session.Driver.ClearDisplay());
                Assert.Empty(session.Pad.Screen);
            }
            using (var session = PadSession.Start("{'key':'cancel'}"))
            {
                // The cancel key gives Clear and also marks the card entry as cancelled in the
                // tags, using a constant that PadSession.Const reads from PINPadBase.
                Assert.Equal(PINPadEvent.Clear, session.Driver.DisplayText("Press a key", true));
                Assert.Equal(PadSession.Const("CARD_ENTRY_CANCELLED"), session.Tag(TagsObject.Element.CardEntryMode));
            }
        }

        [Fact]
        public void DisplayMenuReturnsTheEntryPicked()
        {
            // The picked index is added to PINPadEvent.Credit, so picking 2 is expected as Credit
            // + 2. The title is shown above the entries.
            using (var session = PadSession.Start("{'menu':2}"))
            {
                Assert.Equal((PINPadEvent)((int)PINPadEvent.Credit + 2), session.Driver.DisplayMenu("Pick", new[] { "A", "B", "C" }));
                Assert.Equal(new[] { "Pick", "A", "B", "C" }, session.Pad.Screen);
            }
            // A cancelled menu gives Clear, as a cancelled key wait does.
            using (var session = PadSession.Start("{'menu':'cancel'}"))
                Assert.Equal(PINPadEvent.Clear, session.Driver.DisplayMenu("Pick", new[] { "A", "B" }));
        }

        [Fact]
        public void SelectCreditOrDebitSetsTheAccountType()
        {
            // Picking entry 1 is expected to answer Yes, not a Credit-based offset as DisplayMenu
            // gives, and to store 2 as the account type.
            using (var session = PadSession.Start("{'menu':1}"))
            {
                Assert.Equal(PINPadEvent.Yes, session.Driver.SelectCreditOrDebit());
                Assert.Equal(2, session.Tag(TagsObject.Element.AccountType));
            }
        }

        [Fact]
        public void GetSwipeReadsAndParsesTheTracks()
        {
            // Track 2, 4761739001010010=25122010000000000000, splits at the equals sign. The
            // account number is before it; the expiry 2512 and service code 201 follow it. The
            // name TEST/CARD comes from track 1, between the carets.
            using (var session = PadSession.WithCard("'entry':'swipe'"))
            {
                Assert.True(session.Driver.GetSwipe());
                Assert.Equal(PadSession.Const("CARD_READ"), session.Tag(TagsObject.Element.CardEntryMethod));
                Assert.Equal("4761739001010010=25122010000000000000", session.Tags.GetStringValue(TagsObject.Element.CardTrack2));
                Assert.Equal("4761739001010010", session.Tags.GetStringValue(TagsObject.Element.AccountNumber));
                Assert.Equal("TEST/CARD", session.Tags.GetStringValue(TagsObject.Element.CardholderName));
                Assert.Equal("2512", session.Tags.GetStringValue(TagsObject.Element.ExpirationDate));
                Assert.Equal("201", session.Tags.GetStringValue(TagsObject.Element.ServiceCode));
                // After the read, the last call to the pad is expected to be cancelTransaction.
                Assert.Equal("cancelTransaction", session.Pad.Methods.Last());
            }
        }

        [Fact]
        public void GetSwipeOrInsertReadsTapsAndSeesInsertedCards()
        {
            // A tap reads the chip tags. 5A and 57 arrive padded with trailing F digits, which are
            // expected to be dropped. 50 arrives as hex and is expected as its text VISA, and 5F28
            // 0840 loses its leading zero.
            using (var session = PadSession.WithCard("'entry':'tap'"))
            {
                Assert.True(session.Driver.GetSwipeOrInsert());
                Assert.Equal(PadSession.Const("CTLS_ICC"), session.Tag(TagsObject.Element.CardEntryMethod));
                Assert.Equal("4761739001010010", session.Tags.GetStringValue(TagsObject.Element.AppPan));
                Assert.Equal("4761739001010010D2512201", session.Tags.GetStringValue(TagsObject.Element.CardTrack2));
                Assert.Equal("VISA", session.Tags.GetStringValue(TagsObject.Element.EmvApplicationLabel));
                Assert.Equal("840", session.Tags.GetStringValue(TagsObject.Element.IssuerCountryCode));
            }
            using (var session = PadSession.WithCard("'entry':'insert'"))
            {
                Assert.True(session.Driver.GetSwipeOrInsert());
                Assert.Equal(PadSession.Const("CARD_INSERTED"), session.Tag(TagsObject.Element.CardEntryMethod));
            }
        }

        [Fact]
        public void ChipSaleRunsFromStartToCardRemoval()
        {
            using (var session = PadSession.WithCard("'entry':'insert'"))
            {
                var tags = session.Tags;
                // These are the tags the engine fills before the chip steps. EmvFinish is expected
                // to leave the response code 3030 as it was set here.
                tags.SetIntValue(TagsObject.Element.InputAmount, 1234);
                tags.SetIntValue(TagsObject.Element.PinTryCount, 3);
                tags.SetIntValue(TagsObject.Element.AuthorizationResult, 1);
                tags.SetStringValue(TagsObject.Element.AuthorizationResponseCode, "3030");
                Assert.True(session.Driver.GetSwipeOrInsert());
                // The steps run in this order: detect the card, EmvStart, EmvExecute, EmvFinish,
                // then card removal and EmvCancel.
                Assert.True(session.Driver.EmvStart());
                Assert.Equal("4761739001010010", tags.GetStringValue(TagsObject.Element.AppPan));
                Assert.True(session.Driver.EmvExecute());
                Assert.Equal("80", tags.GetStringValue(TagsObject.Element.CryptogramInformationData));
                Assert.Equal("1A2B3C4D5E6F7081", tags.GetStringValue(TagsObject.Element.ApplicationCryptogram));
                // The amount 1234 set above is expected in AmountAuthorized, zero-padded to twelve
                // digits.
                Assert.Equal("000000001234", tags.GetStringValue(TagsObject.Element.AmountAuthorized));
                Assert.True(session.Driver.EmvFinish());
                Assert.Equal("3030", tags.GetStringValue(TagsObject.Element.AuthorizationResponseCode));
                // The cryptogram information data is expected to change from 80 after EmvExecute
                // to 40 after EmvFinish.
                Assert.Equal("40", tags.GetStringValue(TagsObject.Element.CryptogramInformationData));
                Assert.True(session.Driver.EmvRemoveCard("Approved"));
                // The removal screen starts with an empty line, then shows the given text and
                // Please remove card.
                Assert.Equal(" Approved Please remove card", string.Join(" ", session.Pad.Screen));
                Assert.True(session.Driver.EmvCancel());
            }
        }

        [Fact]
        public void CancelEndsAWaitingCall()
        {
            using (var session = PadSession.Start("{}"))
            {
                // The empty script presents no card, so GetSwipeOrInsert keeps waiting until
                // something ends it.
                session.Tags.SetIntValue(TagsObject.Element.InputAmount, 500);
                var started = DateTime.Now;
                // Cancel is called from another thread after 500 ms. The waiting call is expected
                // to return false within 3 seconds, before the card entry timeout of 6 that
                // MakeConfig sets, and to record CARD_ENTRY_FAILURE.
                new Thread(() => { Thread.Sleep(500); session.Driver.Cancel(); }).Start();
                Assert.False(session.Driver.GetSwipeOrInsert());
                Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(3));
                Assert.Equal(PadSession.Const("CARD_ENTRY_FAILURE"), session.Tag(TagsObject.Element.CardEntryMode));
            }
        }

        [Fact]
        public void UnsupportedFeaturesAndCallsBeforeOpenAreRefused()
        {
            // These are the calls the driver is expected to refuse as unsupported once it is open.
            var refused = new List<Action<IPINPad>>
            {
                d => d.DisplayRawText(new[] { "x" }, false), d => d.DisplaySecurePrompt(0, "f"),
                d => d.DisplayCustomForm("l", "f", new[] { "x" }, false), d => d.LoadSessionKeys("a", "b", "c"),
                d => d.GenerateMac("x"), d => d.VerifyMac("x", "y"), d => d.DecryptBalance("x", "y"), d => d.GetManualEntry(),
                d => d.DoMsrDebit(false), d => d.CheckCardInserted(), d => d.GetSignatureCapture(new[] { "x" }),
                d => d.GetOnlinePin(PinEntryPrompt.EnterPin), d => d.EmvVerifyOfflinePin(),
            };
            // The false argument leaves the driver closed.
            using (var session = PadSession.Start("{}", false))
            {
                // Before Open, every call is expected to throw DEVICE_NOT_OPEN, even
                // GetSerialNumber, Cancel and EmvStart. Those three are left out of the second
                // loop because they are supported.
                foreach (var call in refused.Concat(new Action<IPINPad>[] { d => d.GetSerialNumber(), d => d.Cancel(), d => d.EmvStart() }))
                    Assert.Equal(Text(Message.OperatorMessageID.DEVICE_NOT_OPEN), Assert.Throws<PTxCoreException>(() => call(session.Driver)).Message);
                session.Driver.Open();
                foreach (var call in refused)
                    Assert.Equal(Text(Message.OperatorMessageID.FEATURE_NOT_SUPPORTED), Assert.Throws<PTxCoreException>(() => call(session.Driver)).Message);
            }
        }

        [Fact]
        public void EngineReceivesLogAndTrace()
        {
            // Log and Trace hold the texts of the driver's events. PadSession attaches its
            // handlers before Open, which is why the Open trace is present.
            using (var session = PadSession.Start("{}"))
            {
                session.Driver.GetSerialNumber();
                // Assert.Contains on a list matches a whole entry, so these texts must be entries
                // exactly as written. Only the last check uses a predicate, for a trace line that
                // begins with 02-.
                Assert.Contains("ModularityMP3: getInfo Request", session.Log);
                Assert.Contains("{Open}", session.Trace);
                Assert.Contains("getInfo Command", session.Trace);
                Assert.Contains(session.Trace, t => t.StartsWith("02-"));
            }
        }
    }
}
