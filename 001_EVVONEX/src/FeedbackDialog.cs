/*
 * Sends the typed text to the session as player feedback. It refuses empty input and sessions with
 * no session ID. A connecting dialog is pushed before the request and popped in the response
 * handler. On success the dialog closes; on error the server's message is shown.
 */
using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.Core.Localization;
using EVVONEX.Server;
using TMPro;

public class FeedbackDialog : DialogBase {
    public TMP_InputField TextInput;

    public void OnClickSend() {
        if (TextInput.text.IsNullOrEmpty()) {
            return;
        }

        if (string.IsNullOrEmpty(Anvil.Session.SessionID)) {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Attention", "You are offline. Please restart to reconnect.");
            return;
        }

        UIManager.Instance.PushDialog<ConnectingDialog>();
        Anvil.Session.SendFeedback(TextInput.text, SendFeedbackResponse);
    }

    private void SendFeedbackResponse(Response res) {
        UIManager.Instance.PopDialog<ConnectingDialog>();
        if (res.IsError) {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to send mail", res.ErrorMessage);
        } else {
            OnExitButtonClicked();
        }
    }
}
