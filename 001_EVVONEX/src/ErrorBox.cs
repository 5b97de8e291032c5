/*
 * Fills a message box from a SetupState after moving any stack trace found in the title into the
 * message body.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Just a MessageBox with error specific setup.
/// </summary>
public class ErrorBox : MessageBox {

    public override void Setup(object state, Action callback) {
        // The cast yields null for any state that is not a SetupState. The private overload then
        // skips the text but still sets buttons and runs the callback.
        Setup(state as SetupState, callback);
    }

    private void Setup(SetupState state, Action callback) {
        if (state != null) {
            mState = state;
            // When the title contains the marker, everything from the last "  at " before it is
            // cut off. The marker and location text are removed, and the trace is prepended to the
            // message. This edits the passed state in place.
            int index = state.title != null ? state.title.IndexOf("[0x00000]") : -1;
            if (index >= 0) {
                int lastIndex = state.title.LastIndexOf("  at ", index);
                if (lastIndex >= 0) {
                    string stack = state.title.Substring(lastIndex);
                    stack = stack.Replace("[0x00000] in <filename unknown>:0", string.Empty);

                    state.title = state.title.Substring(0, lastIndex);
                    state.message = stack + "\n\n" + state.message;
                }
            }

            if (Title != null) {
                Title.text = state.title;
            }
            if (Message != null) {
                Message.text = state.message;
            }
        }

        SetButtonState();

        if (callback != null) {
            callback();
        }
    }
}
