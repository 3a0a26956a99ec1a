using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;

namespace ViewImageKing360
{
    /// <summary>
    /// Takes files dropped from Explorer through WM_DROPFILES. Windows keeps WPF's own drag and
    /// drop from a non-elevated Explorer out of an elevated window, and the message filter below
    /// lets these messages through.
    /// </summary>
    public class WpfDragHelper
    {
        private const int WM_DROPFILES = 0x0233;
        private const int WM_COPYDATA = 0x004A;
        private const int WM_COPYGLOBALDATA = 0x0049;
        private const uint MSGFLT_ALLOW = 1;

        [DllImport("shell32.dll")]
        private static extern void DragAcceptFiles(IntPtr hWnd, bool fAccept);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint DragQueryFile(IntPtr hDrop, uint iFile, StringBuilder lpszFile, uint cch);

        [DllImport("shell32.dll")]
        private static extern void DragFinish(IntPtr hDrop);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint message, uint action, IntPtr pChangeFilterStruct);

        /// <summary>
        /// The window's HwndSource, set once its handle exists.
        /// </summary>
        public HwndSource HwndSource { get; set; }

        /// <summary>
        /// The paths of the last drop.
        /// </summary>
        public string[] DropFilePaths { get; private set; }

        /// <summary>
        /// Raised after a drop, once DropFilePaths is set.
        /// </summary>
        public event EventHandler DragDrop;

        /// <summary>
        /// 注册拖放. Needs HwndSource.
        /// </summary>
        public void AddHook()
        {
            IntPtr hwnd = this.HwndSource.Handle;
            DragAcceptFiles(hwnd, true);
            ChangeWindowMessageFilterEx(hwnd, WM_DROPFILES, MSGFLT_ALLOW, IntPtr.Zero);
            ChangeWindowMessageFilterEx(hwnd, WM_COPYDATA, MSGFLT_ALLOW, IntPtr.Zero);
            ChangeWindowMessageFilterEx(hwnd, WM_COPYGLOBALDATA, MSGFLT_ALLOW, IntPtr.Zero);
            this.HwndSource.AddHook(this.WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DROPFILES)
            {
                // Index 0xFFFFFFFF asks for the number of files; a null buffer asks for a length.
                uint count = DragQueryFile(wParam, 0xFFFFFFFF, null, 0);
                var paths = new string[count];
                for (uint i = 0; i < count; i++)
                {
                    var path = new StringBuilder((int)DragQueryFile(wParam, i, null, 0) + 1);
                    DragQueryFile(wParam, i, path, (uint)path.Capacity);
                    paths[i] = path.ToString();
                }

                DragFinish(wParam);
                this.DropFilePaths = paths;
                this.DragDrop?.Invoke(this, EventArgs.Empty);
                handled = true;
            }

            return IntPtr.Zero;
        }
    }
}
