/*
 * Base form that switches a window into borderless, topmost fullscreen on its current monitor and
 * back again. Between the two switches it keeps the prior border style, window state, bounds and
 * topmost flag. Alt+Enter toggles the mode, Escape leaves fullscreen, and FullScreenChanged fires
 * after each real switch.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenroRen
{
    public class CymeZoFullscreenForm : Form
    {
        private bool _isFullScreen;
        private FormBorderStyle _restoreBorderStyle;
        private FormWindowState _restoreWindowState;
        private Rectangle _restoreBounds;
        private bool _restoreTopMost;

        public CymeZoFullscreenForm()
        {
            AppIconHelper.ApplyTo(this);
        }

        public bool IsFullScreen { get { return _isFullScreen; } }
        public event EventHandler? FullScreenChanged;

        public void ToggleFullScreen()
        {
            SetFullScreen(!_isFullScreen);
        }

        public void SetFullScreen(bool enabled)
        {
            // A call for the mode already in effect does nothing, so the saved restore values are
            // never overwritten by fullscreen ones and the event never fires twice.
            if (enabled == _isFullScreen) return;

            if (enabled)
            {
                _restoreBorderStyle = FormBorderStyle;
                _restoreWindowState = WindowState;
                // When the window is minimized or maximized, Bounds is not its normal-size
                // rectangle, so RestoreBounds is saved instead.
                _restoreBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                _restoreTopMost = TopMost;

                SuspendLayout();
                // A maximized window keeps its maximized placement, so it is made Normal before
                // the screen bounds are applied.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                TopMost = true;
                Bounds = Screen.FromControl(this).Bounds;
                ResumeLayout(true);
                BringToFront();
                Activate();
                _isFullScreen = true;
                FullScreenChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                SuspendLayout();
                TopMost = _restoreTopMost;
                // The window returns to Normal first so the saved bounds apply to its normal size,
                // and only then is the saved state, such as Maximized, reapplied on top.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = _restoreBorderStyle;
                if (!_restoreBounds.IsEmpty) Bounds = _restoreBounds;
                WindowState = _restoreWindowState;
                ResumeLayout(true);
                Activate();
                _isFullScreen = false;
                FullScreenChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Alt | Keys.Enter))
            {
                ToggleFullScreen();
                return true;
            }

            // Outside fullscreen, Escape is passed on to the base handling unchanged.
            if (keyData == Keys.Escape && _isFullScreen)
            {
                SetFullScreen(false);
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
