// Stand-in for the Microsoft Edge WebView2 SDK (WinForms) on machines without the WebView2 runtime: it paints the Chromium page's screencast and passes the control's input on to it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        /// <summary>
        /// Only these keys and printable characters from OnKeyPress reach the page; Escape, Home,
        /// function keys and shortcuts are dropped, whereas WebView2 passes all keyboard input to
        /// the page.
        /// </summary>
        private static readonly Dictionary<Keys, string> KeyNames = new Dictionary<Keys, string>
        {
            { Keys.Back, "Backspace" },
            { Keys.Delete, "Delete" },
            { Keys.Enter, "Enter" },
            { Keys.Tab, "Tab" },
            { Keys.Left, "ArrowLeft" },
            { Keys.Right, "ArrowRight" },
            { Keys.Up, "ArrowUp" },
            { Keys.Down, "ArrowDown" }
        };

        private Image _frame;

        public WebView2()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
        }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// A null environment makes StartAsync throw NullReferenceException, whereas the SDK then
        /// creates a default environment.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 core = await CoreWebView2.StartAsync(environment);
            core.FrameReceived += OnFrameReceived;
            CoreWebView2 = core;
            OnResize(EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (_frame != null)
            {
                e.Graphics.DrawImage(_frame, 0, 0, _frame.Width, _frame.Height);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            CoreWebView2?.Call("Emulation.setDeviceMetricsOverride", new { width = ClientSize.Width, height = ClientSize.Height, deviceScaleFactor = 1, mobile = false });
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            DispatchMouse("mouseMoved", e, 0);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            DispatchMouse("mousePressed", e, Math.Max(e.Clicks, 1));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            DispatchMouse("mouseReleased", e, Math.Max(e.Clicks, 1));
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            DispatchMouse("mouseWheel", e, 0);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return KeyNames.ContainsKey(keyData & Keys.KeyCode) || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            string key;
            if (CoreWebView2 == null || !KeyNames.TryGetValue(e.KeyCode, out key))
            {
                return;
            }
            string text = e.KeyCode == Keys.Enter ? "\r" : "";
            CoreWebView2.Call("Input.dispatchKeyEvent", new { type = text == "" ? "rawKeyDown" : "keyDown", key, code = key, windowsVirtualKeyCode = (int)e.KeyCode, text });
            CoreWebView2.Call("Input.dispatchKeyEvent", new { type = "keyUp", key, code = key, windowsVirtualKeyCode = (int)e.KeyCode });
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar))
            {
                CoreWebView2?.Call("Input.insertText", new { text = e.KeyChar.ToString() });
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CoreWebView2?.Close();
            }
            base.Dispose(disposing);
        }

        private void DispatchMouse(string type, MouseEventArgs e, int clickCount)
        {
            string button = e.Button == MouseButtons.Left ? "left" : e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "none";
            CoreWebView2?.Call("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button, clickCount, deltaX = 0, deltaY = -e.Delta });
        }

        private void OnFrameReceived(byte[] frame)
        {
            _frame?.Dispose();
            _frame = Image.FromStream(new MemoryStream(frame));
            Invalidate();
        }
    }
}
