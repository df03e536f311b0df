using System;
using System.Windows.Forms;

/// <summary>
/// Must be registered with Application.AddMessageFilter to see messages.
/// </summary>
public class PopupClickFilter : IMessageFilter
{
    private Form _popup;

    // Win32 message numbers
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_MBUTTONDOWN = 0x0207;

    public PopupClickFilter(Form popup)
    {
        _popup = popup;
    }

    public bool PreFilterMessage(ref Message m)
    {
        // A hidden or disposed popup lets every message pass untouched.
        if (_popup == null || _popup.IsDisposed || !_popup.Visible)
        {
            return false;
        }

        // Only act on mouse-button-down messages
        if (m.Msg != WM_LBUTTONDOWN && m.Msg != WM_RBUTTONDOWN && m.Msg != WM_MBUTTONDOWN)
        {
            return false;
        }

        // Screen coordinates of the click
        var clickPos = Control.MousePosition;

        // If click was outside popup, close it (deferred to next UI pass)
        if (!_popup.Bounds.Contains(clickPos))
        {
            // Deferred so this filter returns before the form closes; the click is still delivered
            // to its target, and closing later avoids disposing the popup while its message is
            // being handled.
            _popup.BeginInvoke((Action)(() =>
            {
                if (!_popup.IsDisposed)
                {
                    _popup.Close();
                }
            }));
        }

        // Don't swallow the message — let it continue to other controls
        return false;
    }
}
