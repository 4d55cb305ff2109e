/*
 * Drives the PINPad driver through a PadSession backed by a fake pad, to pin down how it handles
 * malformed or unexpected replies, contactless and chip read errors, EMV outcomes and prompt
 * timeouts. Each test sets tags on the session and calls the driver steps in transaction order. It
 * then checks the result returned, the tags the driver wrote and the pad methods it invoked.
 */
using System.Linq;
using TELNOVO.PaymentTransactionEngine;
using Xunit;

namespace ModularityMP3.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void RepliesThatFailTheChecksFailTheCall()
        {
            // Counts the requests the fake pad has answered, so each ClearDisplay call below gets
            // the next case in turn. The cases line up only if every call sends exactly one
            // request.
            int call = 0;
            using (var fake = new FakePad(id =>
            {
                switch (++call)
                {
                    case 1:
                        byte[] badCrc = FakePad.Frame("{'jsonrpc':'2.0','id':" + id + ",'result':'ok'}");
                        // XOR with 0x5A changes the second-to-last byte, so the frame fails the
                        // driver's check while its JSON text stays unchanged.
                        badCrc[badCrc.Length - 2] ^= 0x5A;
                        return new[] { badCrc };
                    case 2:
                        // Replies with an id one higher than the request's, so the reply does not
                        // belong to this call.
                        return new[] { FakePad.Frame("{'jsonrpc':'2.0','id':" + (id + 1) + ",'result':'ok'}") };
                    case 3:
                        return new[] { FakePad.Frame("{'jsonrpc':'1.0','id':" + id + ",'result':'ok'}") };
                    case 4:
                        return new[] { FakePad.Frame("{'jsonrpc':'2.0','id':" + id + ",'error':{'code':'-32000','message':'busy'}}") };
                    default:
                        byte[] frame = FakePad.Frame("{'jsonrpc':'2.0','id':" + id + ",'result':'ok'}");
                        // Splits a valid frame after its fifth byte into two chunks, so the fifth
                        // ClearDisplay succeeds only if the driver joins partial reads into one
                        // frame.
                        return new[] { frame.Take(5).ToArray(), frame.Skip(5).ToArray() };
                }
            }))
            using (var session = new PadSession(null, fake.Port))
            {
                for (int i = 1; i <= 4; i++)
                {
                    // Resetting the tag before each call ensures that the CARD_READ_ERROR checked
                    // below was written by this call, not left over from the previous failure.
                    session.Tags.SetIntValue(TagsObject.Element.CardEntryMode, 0);
                    Assert.False(session.Driver.ClearDisplay());
                    Assert.Equal(PadSession.Const("CARD_READ_ERROR"), session.Tag(TagsObject.Element.CardEntryMode));
                }
                // The fifth request reaches the default case, so only the split delivery is being
                // tested here.
                Assert.True(session.Driver.ClearDisplay());
            }
        }

        [Theory]
        [InlineData(7, "tap", "CTLS_ICC")]  // second tap
        [InlineData(11, "tap", "CTLS_ICC")] // collision
        [InlineData(3, "insert", "CARD_INSERTED")] // contactless AID not supported: the card goes in
        public void ContactlessErrorsPromptAgainThenRead(int lastError, string entry, string method)
        {
            using (var session = PadSession.WithCard("'entry':'" + entry + "','lastError':" + lastError + ",'errorDevice':'contactless'"))
            {
                Assert.True(session.Driver.GetSwipeOrInsert());
                // Two startTransaction calls show that the driver prompted for the card again
                // after the first read reported an error.
                Assert.Equal(2, session.Pad.Methods.Count(m => m == "startTransaction"));
                Assert.Equal(PadSession.Const(method), session.Tag(TagsObject.Element.CardEntryMethod));
            }
        }

        [Theory]
        [InlineData(true, "FallbackMethod", "SWIPE_FALLBACK")]
        [InlineData(false, "CardReadStatus", "CHIP_READ_ERROR")]
        public void ChipErrorFallsBackToSwipeOnlyWhenAllowed(bool fallbackAllowed, string element, string value)
        {
            using (var session = PadSession.WithCard("'entry':'insert','lastError':2,'errorDevice':'contact'"))
            {
                // Stored as the string "True" or "False" through bool.ToString.
                session.Tags.SetStringValue(TagsObject.Element.EmvFallbackAllowed, fallbackAllowed.ToString());
                Assert.False(session.Driver.GetSwipeOrInsert());
                // The element name from the test data is parsed into the enum, so each case checks
                // a different tag. With fallback allowed, FallbackMethod must be SWIPE_FALLBACK;
                // otherwise CardReadStatus must be CHIP_READ_ERROR.
                Assert.Equal(PadSession.Const(value), session.Tag((TagsObject.Element)System.Enum.Parse(typeof(TagsObject.Element), element)));
            }
        }

        [Theory]
        [InlineData("TC", 3, false, true)]
        [InlineData("AAC", 3, false, true)]
        [InlineData("ARQC", 0, false, true)] // no PIN tries left: the terminal declines
        [InlineData("ARQC", 3, false, false)]
        [InlineData("ARQC", 3, true, false)] // forced online: the terminal asks for an online cryptogram
        public void EmvExecuteEndsTheTransactionUnlessTheCardGoesOnline(string cryptogram, int pinTryCount, bool forceOnline, bool ended)
        {
            using (var session = PadSession.WithCard("'entry':'insert','cryptogram':'" + cryptogram + "'"))
            {
                session.Tags.SetIntValue(TagsObject.Element.PinTryCount, pinTryCount);
                session.Tags.SetStringValue(TagsObject.Element.EmvForceOnline, forceOnline.ToString());
                // The card read and EMV start must succeed first, so that the cases differ only in
                // what EmvExecute does afterwards.
                Assert.True(session.Driver.GetSwipeOrInsert());
                Assert.True(session.Driver.EmvStart());
                Assert.True(session.Driver.EmvExecute());
                // For example, ARQC with three PIN tries and no forcing leaves the transaction
                // open, so endTransaction is absent.
                Assert.Equal(ended, session.Pad.Methods.Contains("endTransaction"));
            }
        }

        [Fact]
        public void PromptWithoutAKeyTimesOut()
        {
            using (var session = PadSession.Start("{'polls':1}"))
            {
                // With the wait flag set and no key pressed, DisplayText returns Timeout rather
                // than a key event.
                Assert.Equal(PINPadEvent.Timeout, session.Driver.DisplayText("Press a key", true));
                Assert.Equal(PadSession.Const("ENTRY_TIMEOUT"), session.Tag(TagsObject.Element.CardEntryMode));
            }
        }
    }
}
