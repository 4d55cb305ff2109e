/*
 * Stand-in for the payment transaction engine that loads PIN pad drivers: the interface through
 * which the engine calls a driver.
 */
using System;

namespace TELNOVO.PaymentTransactionEngine
{
    public interface IPINPad
    {
        event EventHandler<EventLogArgs> PINPadEventLog;
        event EventHandler<TraceEventArgs> PINPadTraceEvent;

        void Open();
        void Close();
        bool Cancel();
        string GetSerialNumber();
        bool Initialize();
        bool Download(string fileName, bool restartDevice);
        bool ClearDisplay();
        PINPadEvent DisplayText(string text, bool waitForKey);
        PINPadEvent DisplayText(Message.PINPadMessageID id, bool waitForKey);
        PINPadEvent DisplayRawText(string[] textLines, bool waitForKey);
        PINPadEvent DisplaySecurePrompt(int promptIndex, string formName);
        PINPadEvent DisplayMenu(string title, string[] items);
        PINPadEvent DisplayCustomForm(string localFileName, string formName, string[] textLines, bool waitForKey);
        bool DisplayWelcomeScreen();
        bool LoadSessionKeys(string macSessionKey, string pinSessionKey, string msgSessionKey);
        string GenerateMac(string macText);
        bool VerifyMac(string macText, string macValue);
        bool DecryptBalance(string encryptedBalance, string msgSessionKey);
        bool GetManualEntry();
        bool GetSwipe();
        bool GetSwipeOrInsert();
        PINPadEvent SelectCreditOrDebit();
        PINPadEvent DoMsrDebit(bool retryAttempt);
        bool EmvStart();
        bool EmvExecute();
        bool EmvFinish();
        bool EmvCancel();
        bool EmvRemoveCard(string text);
        bool CheckCardInserted();
        PINPadEvent GetSignatureCapture(string[] textLines);
        PINPadEvent GetOnlinePin(PinEntryPrompt promptType);
        bool EmvVerifyOfflinePin();
    }
}
