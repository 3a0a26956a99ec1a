using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace ViewImageKing360
{
    public class Win32_WindowHandle
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool LockWorkStation();
        /// <summary>
        /// targetWindowHandle is not read. Without MainWindow.Current, the window keeps whatever
        /// startup location it had.
        /// </summary>
        public static void CenterWindowToTarget(Window win, IntPtr targetWindowHandle = default(IntPtr))
        {
            try
            {
                if (MainWindow.Current != null)
                {
                    // While the owner is minimized, the dialog falls back to centring on the
                    // screen.
                    if (MainWindow.Current.WindowState == WindowState.Minimized)
                    {
                        win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        return;
                    }

                    double[] ownerCenter = new double[]
                    {
                        MainWindow.Current.Top+MainWindow.Current.Height/2,
                        MainWindow.Current.Left+MainWindow.Current.Width/2
                    }; //获得父窗体中心坐标

                    win.WindowStartupLocation = WindowStartupLocation.Manual;
                    // Example: owner Top 100 and Height 600 give centre Y 400. A dialog whose
                    // Height is 200 gets Top 300. Height and Width are read because the actual
                    // size is still zero before the dialog is shown.
                    win.Top = ownerCenter[0] - win.Height / 2; //让被创建窗体的Y轴坐标=父窗体中心Y坐标-被创建窗体高的一半
                    win.Left = ownerCenter[1] - win.Width / 2; //让被创建窗体的X轴坐标=父窗体中心X坐标-被创建窗体宽的一半
                }
            }
            catch { }

        }
        /// <summary>
        /// M11 is the horizontal device scale, so 144 DPI gives 1.5. Before the main window has a
        /// presentation source, this returns 1.0.
        /// </summary>
        private static double GetDpiScaleFactor()
        {
            PresentationSource source = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
            if (source != null && source.CompositionTarget != null)
            {
                return source.CompositionTarget.TransformToDevice.M11; // 获取水平DPI缩放比例
            }
            return 1.0; // 默认缩放比例
        }
        
    }
}
