/*
 * Stand-in for the payment transaction engine that loads PIN pad drivers: the operator and
 * cardholder texts, by message id, in plain English.
 */
using System.Collections.Generic;

namespace TELNOVO.PaymentTransactionEngine
{
    public static class Message
    {
        public enum OperatorMessageID
        {
            MSG_OPERATOR_DEVICE_ERROR,
            LOAD_PINPAD_DRIVER_ERROR,
            UNSUPPORTED_CONNECTION_TYPE,
            DEVICE_NOT_OPEN,
            DOWNLOAD_FILE_ERROR,
            FEATURE_NOT_SUPPORTED,
            METHOD_SEQUENCE_ERROR,
        }

        public enum PINPadMessageID
        {
            PleaseWait,
            InsertSwipeCard,
            Processing,
            SwipeCard,
            PleaseInsertCard,
            PleaseTapInsertSwipeCard,
            PleaseSwipeCard,
            PleaseRemoveCard,
            PleaseTryAgain,
            MoreThanOneCardDetected,
            CollisionDetected,
            PresentOneCard,
            CardSwitched,
            AppUnsupported,
            CardReadError,
            CardBlocked,
            OopsCardExpired,
            Credit,
            Debit,
        }

        private static readonly Dictionary<OperatorMessageID, string> _operatorTexts = new Dictionary<OperatorMessageID, string>
        {
            { OperatorMessageID.MSG_OPERATOR_DEVICE_ERROR, "PIN pad device error" },
            { OperatorMessageID.LOAD_PINPAD_DRIVER_ERROR, "Unable to load the PIN pad driver settings" },
            { OperatorMessageID.UNSUPPORTED_CONNECTION_TYPE, "Unsupported PIN pad connection type" },
            { OperatorMessageID.DEVICE_NOT_OPEN, "PIN pad device not open" },
            { OperatorMessageID.DOWNLOAD_FILE_ERROR, "PIN pad download file error" },
            { OperatorMessageID.FEATURE_NOT_SUPPORTED, "Feature not supported by the PIN pad" },
            { OperatorMessageID.METHOD_SEQUENCE_ERROR, "PIN pad method sequence error" },
        };

        private static readonly Dictionary<PINPadMessageID, string> _pinPadTexts = new Dictionary<PINPadMessageID, string>
        {
            { PINPadMessageID.PleaseWait, "Please wait" },
            { PINPadMessageID.InsertSwipeCard, "Insert or swipe card" },
            { PINPadMessageID.Processing, "Processing" },
            { PINPadMessageID.SwipeCard, "Swipe card" },
            { PINPadMessageID.PleaseInsertCard, "Please insert card" },
            { PINPadMessageID.PleaseTapInsertSwipeCard, "Tap, insert or swipe" },
            { PINPadMessageID.PleaseSwipeCard, "Please swipe card" },
            { PINPadMessageID.PleaseRemoveCard, "Please remove card" },
            { PINPadMessageID.PleaseTryAgain, "Please try again" },
            { PINPadMessageID.MoreThanOneCardDetected, "More than one card" },
            { PINPadMessageID.CollisionDetected, "Collision detected" },
            { PINPadMessageID.PresentOneCard, "Present one card" },
            { PINPadMessageID.CardSwitched, "Use another interface" },
            { PINPadMessageID.AppUnsupported, "Application not supported" },
            { PINPadMessageID.CardReadError, "Card read error" },
            { PINPadMessageID.CardBlocked, "Card blocked" },
            { PINPadMessageID.OopsCardExpired, "Card expired" },
            { PINPadMessageID.Credit, "Credit" },
            { PINPadMessageID.Debit, "Debit" },
        };

        public static string GetOperatorText(OperatorMessageID id)
        {
            return _operatorTexts[id];
        }

        /// <summary>
        /// One table serves every language: the texts are English.
        /// </summary>
        public static string GetPINPadText(PINPadMessageID id, PTxCore.Language language)
        {
            return _pinPadTexts[id];
        }
    }
}
