/*
 * Shows one image at a time in a zoomable, draggable view and lets the user rotate, flip,
 * tone-adjust, resize, print and export it. LoadImage is the entry point for drag-drop, the open
 * dialog and the previous and next buttons. For files other than CR2 it keeps two Bgra32
 * WriteableBitmaps: originalBitmap is the base that edits read, and editableBitmap is what is
 * shown and exported. Rotation and flips rewrite the base and point both fields at the result.
 * Slider adjustments rebuild editableBitmap from the base on a background task after a 200 ms
 * pause. CR2 files are shown as decoded, and every pixel operation is skipped for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace ViewImageKing360.MvvM.View
{
    /// <summary>
    /// ImageShowUC.xaml 的交互逻辑
    /// </summary>
    public partial class ImageShowUC : System.Windows.Controls.UserControl
    {
        private const double ScaleStep = 0.1;
        /// <summary>
        /// Bounds on currentScale, checked in SetMouseWheel. A zoom step that would leave the range
        /// 0.1 to 10 is refused rather than clamped.
        /// </summary>
        private const double MinScale = 0.1;
        private const double MaxScale = 10.0;

        /// <summary>
        /// Layout transform on ImageControl. LoadImage creates it, BtnDel_Click sets it to null,
        /// and the zoom handlers write its ScaleX and ScaleY.
        /// </summary>
        private ScaleTransform scaleTransform;
        /// <summary>
        /// Pointer position, taken relative to this control, and scroll offsets captured on mouse
        /// down. Image_MouseMove pans by the pointer's distance from startDragPoint, measured
        /// against scrollStartOffset.
        /// </summary>
        private Point startDragPoint, scrollStartOffset;
        private bool isDragging;

        /// <summary>
        /// Mirrors scaleTransform's scale. SetMouseWheel multiplies it by each step's factor, and
        /// it is reset to 1 on load and by BtnOneAll.
        /// </summary>
        private double currentScale = 1;
        /// <summary>
        /// Paths the previous and next buttons step through. Callers put the opened file first,
        /// then AddlistImageArray appends the other image files of its folder.
        /// </summary>
        public List<string> listImageArray = new List<string>();

        /// <summary>
        /// Base pixels for every edit, in Bgra32. It is null when nothing is loaded or the file is
        /// CR2, and after a rotation or flip it is the same object as editableBitmap.
        /// </summary>
        WriteableBitmap originalBitmap;
        /// <summary>
        /// Bitmap shown and exported. ApplyImageAdjustments replaces it with a new bitmap built
        /// from originalBitmap's pixels, and the flips write into it in place.
        /// </summary>
        WriteableBitmap editableBitmap;

        /// <summary>
        /// Index into listImageArray of the shown image. AddlistImageArray resets it to 0, which
        /// matches the file callers add first.
        /// </summary>
        public int listImageIndex { get; set; }

        /// <summary>
        /// Debounce timer for the sliders, created on the first slider change and reused
        /// afterwards.
        /// </summary>
        DispatcherTimer sliderTimer;

        public string ImagePath { get; set; }
        /// <summary>
        /// Width divided by height of the loaded bitmap, or 0 when there is none. For 400 x 300
        /// pixels it is 1.333, which links txtbl1 to txtbl2.
        /// </summary>
        double aspectRatio;
        bool IsCR2;
        public ImageShowUC()
        {
            InitializeComponent();
            // With the input method turned off, these numeric boxes receive keys directly rather
            // than through a composition window.
            InputMethod.SetIsInputMethodEnabled(txtbl1, false);
            InputMethod.SetIsInputMethodEnabled(txtbl2, false);
            InputMethod.SetIsInputMethodEnabled(txtWidth, false);
            InputMethod.SetIsInputMethodEnabled(txtHeight, false);
            // FindResource throws when no resource with the key GridBrush can be found, so that
            // key must exist where this control can reach it.
            rectangle.Fill = FindResource("GridBrush") as Brush;
            Loaded += ImageShowUC_Loaded;
        }
        public void LoadImage(string imagepath)
        {
            try
            {
                // Restores and activates the main window, so that a newly loaded image is in view.
                if (MainWindow.Current != null)
                {
                    if (MainWindow.Current.WindowState == WindowState.Minimized) MainWindow.Current.WindowState = WindowState.Normal;
                    MainWindow.Current.Activate();
                }

                // ImagePath is what BtnDC_Click hands to the export settings window.
                ImagePath = imagepath;
                Tbkimagepath.Text = imagepath;
                // BtnDel_Click detaches the TextChanged handlers that are attached again below, so
                // they are not added twice. It runs when an image, CR2 files included, was open.
                if (originalBitmap != null || IsCR2)
                {
                    BtnDel_Click(null, null);
                }
                IsCR2 = Path.GetExtension(imagepath).ToUpper() == ".CR2";

                // The BitmapImage is only used as the decode source. For CR2 files it is also what
                // is displayed.
                var bitmap = new BitmapImage(new Uri(imagepath, UriKind.RelativeOrAbsolute));
                if (!IsCR2)
                {
                    // Converted to Bgra32, because rotation, flips and adjustments read 4 bytes per
                    // pixel in BGRA order; grey, palette and 24-bit images would not fit.
                    originalBitmap = new WriteableBitmap(new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0));
                    editableBitmap = new WriteableBitmap(originalBitmap);

                    ImageControl.Source = editableBitmap;
                }
                else
                {
                    originalBitmap = null;
                    editableBitmap = null;
                    ImageControl.Source = bitmap;
                }
                // Fill stretches the image to ImageControl's size. Once ResizeImage has set an
                // explicit width and height, the aspect ratio is not kept.
                ImageControl.Stretch = System.Windows.Media.Stretch.Fill;

                // Switches from the empty drop panel to the image panel; BtnDel_Click switches
                // them back.
                gridImage1.Visibility = Visibility.Collapsed;
                gridImage2.Visibility = Visibility.Visible;
                // Zoom starts again at 1 for every image, because BtnDel_Click may have set the
                // old transform to null.
                scaleTransform = new ScaleTransform();
                currentScale = 1;
                ImageControl.LayoutTransform = scaleTransform;
                if (originalBitmap != null)
                {
                    txtWidth.Text = originalBitmap?.PixelWidth.ToString();
                    txtHeight.Text = originalBitmap?.PixelHeight.ToString();
                    // 400 x 300 pixels gives 1.333. Txtbl1_TextChanged divides by this value and
                    // Txtbl2_TextChanged multiplies by it.
                    aspectRatio = (double)originalBitmap.PixelWidth / originalBitmap.PixelHeight;

                }
                else
                {
                    txtWidth.Text = "0";
                    txtHeight.Text = "0";
                    aspectRatio = 0;
                }
                // The handlers are attached only after the width and height boxes are filled, so
                // filling them does not trigger a resize.
                txtWidth.TextChanged += txtWidth_TextChanged;
                txtHeight.TextChanged += txtHeight_TextChanged;
                txtbl1.TextChanged += Txtbl1_TextChanged;
                txtbl2.TextChanged += Txtbl2_TextChanged;

                //验证会员

                if (!MainWindow.Current.IsVip())
                {
                    MainWindow.Current.MaskinVis.Visibility = Visibility.Visible;
                    var frm = new ViewImageKing360.StaticForm.OpenVIPWindow(0);
                    try
                    {
                        // Assigning Owner can throw, for example when the main window has not been
                        // shown yet. The dialog then opens without an owner.
                        frm.Owner = System.Windows.Application.Current.MainWindow;
                    }
                    catch { }
                    frm.ShowDialog();
                    MainWindow.Current.MaskinVis.Visibility = Visibility.Hidden;
                    return;
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }
        private void ImageShowUC_Loaded(object sender, RoutedEventArgs e)
        {

        }
        private void Border_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                // Only a drag that fails the filter has its effect changed. Otherwise the default
                // effect from WPF stays.
                if (!AssemblyInfoHelpBase.IsValidFileFilter(e))
                {
                    e.Effects = System.Windows.DragDropEffects.None;
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        private void Border_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                // Runs on every move, so the cursor shows copy only over valid file drops.
                if (AssemblyInfoHelpBase.IsValidFileFilter(e))
                {
                    e.Effects = System.Windows.DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = System.Windows.DragDropEffects.None;
                }

            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        private void Border_Drop(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                if (AssemblyInfoHelpBase.IsValidFileFilter(e))
                {
                    // Only the first dropped file is opened, and any other dropped files are
                    // ignored.
                    string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                    if (files == null || files.Length == 0)
                    {
                        return;
                    }
                    e.Handled = true;
                    LoadImage(files[0]);
                    // The navigation list is rebuilt with the dropped file at index 0, followed by
                    // the other images in its folder.
                    listImageArray.Clear();
                    listImageArray.Add(files[0]);
                    AddlistImageArray(files[0]);
                }

            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        /// <summary>
        /// Accepts a file or a folder path; for a file, its folder is scanned, without subfolders.
        /// Extensions are taken from ImageFileFilter split on ';' with '*' trimmed, so a filter of
        /// '*.jpg;*.png' would give '.jpg' and '.png'. Each file's extension is compared against
        /// them ignoring case, while the duplicate check uses the exact path string.
        /// </summary>
        public void AddlistImageArray(string imagepath)
        {
            if (File.Exists(imagepath))
            {
                imagepath = Path.GetDirectoryName(imagepath);
            }
            // A path that is neither an existing file nor an existing folder leaves the list and
            // the index unchanged.
            if (!Directory.Exists(imagepath)) return;
            var extensions = AssemblyInfoHelpBase.ImageFileFilter.Split(';').Select(ext => ext.Trim('*')).ToArray();
            var files = Directory.EnumerateFiles(imagepath, "*", SearchOption.TopDirectoryOnly)
              .Where(file => extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase));
            foreach (var file in files)
            {
                if (!listImageArray.Contains(file))
                {
                    listImageArray.Add(file);
                }
            }
            // For a folder path the list may be empty, and index 0 then points past its end. The
            // previous and next buttons guard against this with their bounds checks.
            this.listImageIndex = 0;
        }
        private void image_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // 获取鼠标位置
            var position = e.GetPosition(ImageControl);
            // 计算缩放因子
            double zoomFactor = e.Delta > 0 ? 1.1 : 0.9;
            SetMouseWheel(position, zoomFactor);
        }
        /// <summary>
        /// Multiplies currentScale by zoomFactor and applies the result only inside the bounds.
        /// Zooming out from 1, 0.9^21 is 0.109 and the 22nd step, 0.098, is refused. Zooming in,
        /// 1.1^24 is 9.85 and the 25th step, 10.83, is refused. Mixed steps drift, since 1.1 x 0.9
        /// = 0.99. With no image loaded scaleTransform is null, and the exception that follows is
        /// swallowed here.
        /// </summary>
        public void SetMouseWheel(Point mousePosition, double zoomFactor)
        {
            try
            {
                // 计算新的缩放比例
                double newScale = currentScale * zoomFactor;

                // 限制缩放范围，防止过小或过大
                if (newScale < MinScale || newScale > MaxScale)
                    return;
                // 更新图片的缩放比例
                scaleTransform.ScaleX = newScale;
                // The scale is a LayoutTransform, so the ScrollViewer's scroll range follows the
                // scaled image size and every part of a zoomed image can be scrolled to.
                scaleTransform.ScaleY = newScale;
                // 调整图片显示区域，以便鼠标位置始终在视图中
                AdjustScrollOffset(mousePosition, zoomFactor);
                // 记录当前缩放比例
                currentScale = newScale;
            }
            catch { }
        }
        /// <summary>
        /// Adds the current scroll offset to the pointer position, multiplies by the zoom factor,
        /// and scrolls so that this point sits at the viewport centre. Example: pointer x 100,
        /// offset 200, factor 1.1 and viewport width 400 give (100 + 200) x 1.1 - 200 = 130.
        /// ScrollViewer clamps negative or too large offsets to its extent.
        /// </summary>
        private void AdjustScrollOffset(Point mousePosition, double zoomFactor)
        {
            // 获取滚动条偏移量
            var offsetX = scrollViewer.HorizontalOffset;
            var offsetY = scrollViewer.VerticalOffset;

            // 计算新的滚动条偏移量，使鼠标位置能够保持在视图中
            var offsetXNew = (mousePosition.X + offsetX) * zoomFactor - (scrollViewer.ViewportWidth / 2);
            var offsetYNew = (mousePosition.Y + offsetY) * zoomFactor - (scrollViewer.ViewportHeight / 2);

            // 更新滚动条偏移量
            scrollViewer.ScrollToHorizontalOffset(offsetXNew);
            scrollViewer.ScrollToVerticalOffset(offsetYNew);
        }
        private void BtnImageLeftRotation_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A negative angle turns the image counter-clockwise on screen, because the y axis
            // points down.
            RotateImage(-90);
        }

        private void BtnImageRightRotation_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            RotateImage(90);
        }
        /// <summary>
        /// Builds a new bitmap by inverse mapping. For each destination pixel it rotates back by
        /// -angle around the centres and copies the nearest source pixel. Destination pixels that
        /// map outside the source stay zero, which is transparent in Bgra32. Example for 90 degrees
        /// on 400 x 300: the new size is 300 x 400, and destination (0,0) maps to nx = -199.5 +
        /// 199.5 = 0 and ny = 149.5 + 149.5 = 299. That is the bottom-left source pixel, so the
        /// turn is clockwise.
        /// </summary>
        private void RotateImage(double angle)
        {
            try
            {
                if (originalBitmap == null || IsCR2) return;
                // Only the left button is disabled while this runs, because both buttons call this
                // method on the UI thread.
                BtnImageLeftRotation.IsEnabled = false;
                // 获取原始图像的像素数据
                int width = originalBitmap.PixelWidth;
                int height = originalBitmap.PixelHeight;
                // For Bgra32 the stride is at least width x 4 bytes, so a buffer of height x
                // stride holds every row.
                int stride = originalBitmap.BackBufferStride;
                byte[] originalPixels = new byte[height * stride];
                originalBitmap.CopyPixels(originalPixels, stride, 0);

                double radians = angle * (Math.PI / 180);
                // For plus or minus 90 degrees, the cosine is about 6e-17 and the sine is exactly
                // plus or minus 1. The truncation therefore yields the swapped size: (int)(about 0
                // + 300) = 300 for width 400 and height 300.
                int newWidth = (int)(Math.Abs(width * Math.Cos(radians)) + Math.Abs(height * Math.Sin(radians)));
                int newHeight = (int)(Math.Abs(width * Math.Sin(radians)) + Math.Abs(height * Math.Cos(radians)));

                // 创建新的可写位图
                WriteableBitmap rotatedBitmap = new WriteableBitmap(
                    newWidth, newHeight,
                    originalBitmap.DpiX, originalBitmap.DpiY,
                    originalBitmap.Format, null);

                // 获取旋转后图像的像素数据
                int rotatedStride = rotatedBitmap.BackBufferStride;
                byte[] rotatedPixels = new byte[newHeight * rotatedStride];

                // 计算旋转中心. Pixel indices run from 0 to width - 1, so the centre is (width - 1) / 2.
                double centerX = (width - 1) / 2.0;
                double centerY = (height - 1) / 2.0;
                double newCenterX = (newWidth - 1) / 2.0;
                double newCenterY = (newHeight - 1) / 2.0;

                for (int y = 0; y < newHeight; y++)
                {
                    for (int x = 0; x < newWidth; x++)
                    {
                        // 计算旋转后的坐标对应的原图像坐标
                        double nx = (x - newCenterX) * Math.Cos(-radians) - (y - newCenterY) * Math.Sin(-radians) + centerX;
                        double ny = (x - newCenterX) * Math.Sin(-radians) + (y - newCenterY) * Math.Cos(-radians) + centerY;

                        int originalX = (int)Math.Round(nx);
                        int originalY = (int)Math.Round(ny);

                        if (originalX >= 0 && originalX < width && originalY >= 0 && originalY < height)
                        {
                            // The destination uses its own stride, because after a 90-degree turn
                            // the row length differs from the source.
                            int rotatedIndex = (y * rotatedStride) + (x * 4); // 假设是32位像素格式 (BGRA)
                            int originalIndex = (originalY * stride) + (originalX * 4);

                            // 复制像素数据
                            for (int i = 0; i < 4; i++) // BGRA 每个像素点 4 字节
                            {
                                rotatedPixels[rotatedIndex + i] = originalPixels[originalIndex + i];
                            }
                        }
                    }
                }

                // 更新旋转后的位图像素数据
                rotatedBitmap.WritePixels(new Int32Rect(0, 0, newWidth, newHeight), rotatedPixels, rotatedBitmap.BackBufferStride, 0);

                // 更新 UI 显示
                editableBitmap = rotatedBitmap;
                originalBitmap = editableBitmap;
                ImageControl.Source = editableBitmap;
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
            finally
            {
                BtnImageLeftRotation.IsEnabled = true;
            }
        }
        /// <summary>
        /// Checked and Unchecked both flip, so turning the toggle off flips the image back.
        /// </summary>
        private void TogLeftScaleY_Checked(object sender, RoutedEventArgs e)
        {
            FlipVertical();
        }
        private void TogLeftScaleY_Unchecked(object sender, RoutedEventArgs e)
        {
            FlipVertical();
        }
        private void TogLeftScaleX_Checked(object sender, RoutedEventArgs e)
        {
            FlipHorizontal();
        }
        private void TogLeftScaleX_Unchecked(object sender, RoutedEventArgs e)
        {
            FlipHorizontal();
        }

        /// <summary>
        /// Mirrors each row: byte x x 4 moves to (width - x - 1) x 4. With width 400, pixel 0 goes
        /// to byte 1596 of its row. The pixels are read from originalBitmap and written into
        /// editableBitmap using originalBitmap's stride. This relies on both having the same size
        /// and format, which holds because editableBitmap is always built from originalBitmap's
        /// dimensions and format.
        /// </summary>
        private void FlipHorizontal()
        {
            try
            {
                if (originalBitmap == null || IsCR2) return;
                TogLeftScaleX.IsEnabled = false;
                int width = originalBitmap.PixelWidth;
                int height = originalBitmap.PixelHeight;
                int stride = originalBitmap.BackBufferStride;
                byte[] originalPixels = new byte[height * stride];
                originalBitmap.CopyPixels(originalPixels, stride, 0);
                byte[] flippedPixels = new byte[height * stride];

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int originalIndex = (y * stride) + (x * 4);
                        int flippedIndex = (y * stride) + ((width - x - 1) * 4);

                        for (int i = 0; i < 4; i++) // BGRA 每个像素点 4 字节
                        {
                            flippedPixels[flippedIndex + i] = originalPixels[originalIndex + i];
                        }
                    }
                }

                // 更新 UI 显示
                editableBitmap.WritePixels(new Int32Rect(0, 0, width, height), flippedPixels, stride, 0);
                ImageControl.Source = editableBitmap;
                // From here on both fields refer to one bitmap, so a later adjustment starts from
                // the flipped pixels.
                originalBitmap = editableBitmap;
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
            finally
            {
                TogLeftScaleX.IsEnabled = true;
            }
        }

        private void FlipVertical()
        {
            try
            {
                if (originalBitmap == null || IsCR2) return;
                TogLeftScaleY.IsEnabled = false;
                // The vertical flip reads originalBitmap, as FlipHorizontal does, so slider
                // adjustments are not applied twice, then points originalBitmap at editableBitmap,
                // so ApplyImageAdjustments, RotateImage and FlipHorizontal keep this flip.
                int width = originalBitmap.PixelWidth;
                int height = originalBitmap.PixelHeight;
                int stride = originalBitmap.BackBufferStride;
                byte[] originalPixels = new byte[height * stride];
                originalBitmap.CopyPixels(originalPixels, stride, 0);
                byte[] flippedPixels = new byte[height * stride];

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int originalIndex = (y * stride) + (x * 4);
                        // Row y moves to row height - y - 1. With height 300, row 0 goes to row
                        // 299, and the bytes within each row keep their positions.
                        int flippedIndex = ((height - y - 1) * stride) + (x * 4);

                        for (int i = 0; i < 4; i++) // BGRA 每个像素点 4 字节
                        {
                            flippedPixels[flippedIndex + i] = originalPixels[originalIndex + i];
                        }
                    }
                }

                // 更新 UI 显示
                editableBitmap.WritePixels(new Int32Rect(0, 0, width, height), flippedPixels, stride, 0);
                ImageControl.Source = editableBitmap;
                // After a vertical flip, both fields refer to the same bitmap.
                originalBitmap = editableBitmap;
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
            finally
            {
                TogLeftScaleY.IsEnabled = true;
            }
        }
        private void BtnMinification_Click(object sender, MouseButtonEventArgs e)
        {

        }
        private void BtnBlowUp_Click(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Resets only the scale; the scroll offsets stay where they were. This handler has no null
        /// check, unlike SetMouseWheel.
        /// </summary>
        private void BtnOneAll_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            scaleTransform.ScaleX = 1;
            scaleTransform.ScaleY = 1;
            currentScale = 1;
        }

        /// <summary>
        /// Returns the control to its empty state. The handlers are detached before the boxes are
        /// set to "0", so those assignments do not start a resize or the ratio sync. LoadImage
        /// attaches them again. The slider values set here are the identity values of
        /// ApplyImageAdjustments: brightness 0, contrast 1, saturation 1 and hue 0.
        /// </summary>
        private void BtnDel_Click(object sender, RoutedEventArgs e)
        {
            gridImage1.Visibility = Visibility.Visible;
            gridImage2.Visibility = Visibility.Collapsed;
            originalBitmap = null;
            editableBitmap = null;
            ImageControl.Source = null;
            scaleTransform = null;
            txtWidth.TextChanged -= txtWidth_TextChanged;
            txtHeight.TextChanged -= txtHeight_TextChanged;
            txtbl1.TextChanged -= Txtbl1_TextChanged;
            txtbl2.TextChanged -= Txtbl2_TextChanged;
            txtWidth.Text = "0";
            txtHeight.Text = "0";
            txtbl1.Text = "0";
            txtbl2.Text = "0";
            aspectRatio = 0;
            sli1.Value = 0;
            sli2.Value = 1;
            sli3.Value = 1;
            sli4.Value = 0;
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // Non-VIP users get the NoVIPWindow instead of printing. The mask is hidden here only
            // when that dialog returns false.
            if (!MainWindow.Current.IsVip())
            {
                MainWindow.Current.MaskinVis.Visibility = Visibility.Visible;
                var frm = new ViewImageKing360.StaticForm.NoVIPWindow();
                try
                {
                    frm.Owner = System.Windows.Application.Current.MainWindow;
                }
                catch { }
                bool? res = frm.ShowDialog();
                if (res == false)
                {
                    MainWindow.Current.MaskinVis.Visibility = Visibility.Hidden;
                }
                return;
            }
            PrintDialog printDlg = new PrintDialog();
            bool? Print = printDlg.ShowDialog();
            if (Print == true)
            {
                //Create a DrawingVisual/DrawingContext to render with
                DrawingVisual drawVisual = new DrawingVisual();
                // The drawing context must be disposed, closing the drawing, before PrintVisual
                // renders the visual.
                using (DrawingContext drawingContext = drawVisual.RenderOpen())
                {
                    double imageWidth = ImageControl.Source.Width;
                    double imageHeight = ImageControl.Source.Height;

                    // 创建绘图矩形，填充整个打印区域
                    Rect drawRect = new Rect(0, 0,
                        printDlg.PrintableAreaWidth,
                        printDlg.PrintableAreaHeight);

                    // 绘制可编辑图像到全页打印区域
                    drawingContext.DrawImage(ImageControl.Source, drawRect);
                }

                // 执行打印
                printDlg.PrintVisual(drawVisual, "Printing Image");
            }
        }

        /// <summary>
        /// Slides the edit panel closed or open by changing its width in 5 steps of 5 px. The
        /// worker task marshals each step to the UI thread with Invoke. A continuation then sets
        /// the final width: 0 and collapsed when closing, 205 when opening. There is no delay
        /// between steps, so opening from 0 passes through 25 and then jumps to 205.
        /// </summary>
        private void BtnImageEdit_Click(object sender, RoutedEventArgs e)
        {
            if (gridImageEdit.Visibility == Visibility.Visible)
            {
                Task.Factory.StartNew(() =>
                {
                    for (int i = 5; i > 0; i--)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            gridImageEdit.Width = gridImageEdit.Width - 5;
                        }));
                    }
                }).ContinueWith(t =>
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        gridImageEdit.Width = 0;
                        gridImageEdit.Visibility = Visibility.Collapsed;
                    }));

                });
            }
            else
            {
                // The panel is made visible before widening, so the steps are drawn.
                gridImageEdit.Visibility = Visibility.Visible;
                Task.Factory.StartNew(() =>
                {
                    for (int i = 5; i > 0; i--)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            gridImageEdit.Width = gridImageEdit.Width + 5;
                        }));
                    }
                }).ContinueWith(t =>
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        gridImageEdit.Width = 205;
                    }));

                });
            }
        }

        private void ScrollViewer_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }

        private void ImageScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
        }

        private void StackPanel_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // This is the Windows Forms dialog, so DialogResult.OK is the success value rather
            // than true.
            var frm = new System.Windows.Forms.OpenFileDialog();
            frm.Filter = "处理文件(jpg,jpge,png) |" + AssemblyInfoHelpBase.ImageFileFilter;
            if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string filepath = frm.FileName;
                if (System.IO.File.Exists(filepath))
                {
                    LoadImage(filepath);
                    // Rebuilds the navigation list in the same way as Border_Drop.
                    listImageArray.Clear();
                    listImageArray.Add(filepath);
                    AddlistImageArray(filepath);

                }

            }
        }
        /// <summary>
        /// Recomputes the shown image from originalBitmap with the four slider values. The pixels
        /// are copied on the UI thread and then processed on a worker. For each pixel the colour
        /// bytes first get contrast around 0.5, then brightness is added and the value is clamped.
        /// Next the hue is shifted and the saturation is scaled in HSL space. The alpha byte at i +
        /// 3 is never changed. The result is posted back to the UI thread.
        /// </summary>
        private void ApplyImageAdjustments()
        {
            try
            {
                if (originalBitmap == null || IsCR2) return;

                // Read slider values
                double brightness = sli1.Value;
                double contrast = sli2.Value;
                double saturation = sli3.Value;
                double hueShift = sli4.Value;

                int width = originalBitmap.PixelWidth;
                int height = originalBitmap.PixelHeight;
                int stride = originalBitmap.BackBufferStride;
                byte[] pixels = new byte[height * stride];
                originalBitmap.CopyPixels(pixels, stride, 0);
                // The bitmap that was read is captured, so the posted result can tell whether the
                // base has changed since.
                var source = originalBitmap;
                Task.Factory.StartNew(() =>
                {
                    // Create a copy for processing
                    byte[] processedPixels = new byte[pixels.Length];
                    Array.Copy(pixels, processedPixels, pixels.Length);

                    // Process pixels
                    for (int i = 0; i < pixels.Length; i += 4)
                    {
                        // Brightness and Contrast
                        for (int j = 0; j < 3; j++)
                        {
                            // Example: byte 200 with contrast 1.5 and brightness 0.1 gives 0.784,
                            // then (0.284 x 1.5) + 0.5 = 0.926, then 1.026, which is clamped to 1
                            // and becomes byte 255.
                            double value = pixels[i + j] / 255.0;
                            value = ((value - 0.5) * contrast) + 0.5; // Apply contrast
                            value += brightness; // Apply brightness
                            value = Clamp(value, 0, 1);
                            // The cast truncates, so 0.5 becomes byte 127 rather than 128.
                            pixels[i + j] = (byte)(value * 255);
                        }

                        // Convert RGB to HSL for Saturation and Hue manipulation
                        double r = pixels[i + 2] / 255.0;
                        double g = pixels[i + 1] / 255.0;
                        double b = pixels[i + 0] / 255.0;
                        RgbToHsl(r, g, b, out double h, out double s, out double l);

                        // Apply Hue Shift and Saturation
                        h = (h + hueShift / 360.0) % 1.0;
                        s = Clamp(s * saturation, 0, 1);
                        HslToRgb(h, s, l, out r, out g, out b);

                        pixels[i + 2] = (byte)(Clamp(r, 0, 1) * 255);
                        pixels[i + 1] = (byte)(Clamp(g, 0, 1) * 255);
                        pixels[i + 0] = (byte)(Clamp(b, 0, 1) * 255);
                    }

                    // Update WriteableBitmap
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The result is dropped when the image was closed, replaced or edited
                        // meanwhile.
                        if (originalBitmap != source) return;
                        // A new bitmap is created each time, rather than writing into the shown
                        // one. originalBitmap is never modified here.
                        editableBitmap = new WriteableBitmap(width, height, originalBitmap.DpiX, originalBitmap.DpiY, originalBitmap.Format, null);
                        editableBitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
                        ImageControl.Source = editableBitmap;
                    }));

                });
            }
            catch { }
        }
        /// <summary>
        /// Converts RGB values between 0 and 1 to hue, saturation and lightness, all between 0 and
        /// 1. Example: pure red (1,0,0) gives l 0.5 and d 1. Since l is not below 0.5, s = 1 / (2 -
        /// 1) = 1, and h = 0. Pure green gives h = 2 / 6 = 1/3.
        /// </summary>
        private void RgbToHsl(double r, double g, double b, out double h, out double s, out double l)
        {
            double max = Math.Max(r, Math.Max(g, b));
            double min = Math.Min(r, Math.Min(g, b));
            l = (max + min) / 2.0;
            s = 0;
            h = 0;

            // Greys have max equal to min, so they keep hue and saturation 0, which also avoids
            // dividing by d = 0.
            if (max != min)
            {
                double d = max - min;
                s = l < 0.5 ? d / (max + min) : d / (2.0 - max - min);

                if (max == r)
                {
                    h = (g - b) / d + (g < b ? 6 : 0);
                }
                else if (max == g)
                {
                    h = (b - r) / d + 2;
                }
                else
                {
                    h = (r - g) / d + 4;
                }

                h = h / 6.0;
            }
        }
        /// <summary>
        /// Inverse of RgbToHsl. Example: h 0, s 1 and l 0.5 give q = 1 and p = 0. Red takes t = 1/3
        /// and returns q = 1. Green takes t = 0 and returns 0. Blue takes t = -1/3, which wraps to
        /// 2/3 and returns p = 0, giving back pure red.
        /// </summary>
        private void HslToRgb(double h, double s, double l, out double r, out double g, out double b)
        {
            if (s == 0)
            {
                r = g = b = l;
            }
            else
            {
                double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
                double p = 2 * l - q;

                r = HueToRgb(p, q, h + 1.0 / 3.0);
                g = HueToRgb(p, q, h);
                b = HueToRgb(p, q, h - 1.0 / 3.0);
            }
        }
        /// <summary>
        /// Wraps t by at most one unit, then evaluates the piecewise hue ramp. It rises from p to q
        /// below 1/6, stays at q below 1/2, falls back between 1/2 and 2/3, and is p after that.
        /// </summary>
        private double HueToRgb(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;

            if (t < 1 / 6.0) return p + (q - p) * 6 * t;
            if (t < 1 / 2.0) return q;
            if (t < 2 / 3.0) return p + (q - p) * (2 / 3.0 - t) * 6;
            return p;
        }
        public static double Clamp(double value, double min, double max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        /// <summary>
        /// Debounces slider moves: every change restarts the 200 ms timer. ApplyImageAdjustments
        /// runs once, 200 ms after the last change, instead of once per step of a drag.
        /// </summary>
        private void sli1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sliderTimer == null)
            {
                sliderTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(200) // 设置定时器间隔时间
                };
                // The Tick handler is attached only once, when the timer is created, so each tick
                // runs the adjustment once.
                sliderTimer.Tick += (s, args) =>
                {
                    sliderTimer.Stop(); // 停止定时器
                    ApplyImageAdjustments(); // 调用方法
                };
            }
            // 如果定时器已经启动，先停止再重新启动
            sliderTimer.Stop();
            sliderTimer.Start();
        }

        private void Image_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            isDragging = true;
            startDragPoint = e.GetPosition(this);
            scrollStartOffset = new Point(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset);
            // Capturing the mouse means MouseUp still arrives when the button is released outside
            // the image, which ends the drag.
            ImageControl.CaptureMouse();
        }

        private void Image_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            isDragging = false;
            ImageControl.ReleaseMouseCapture();
        }

        private void Image_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (isDragging)
            {
                // The positions are relative to this control rather than to the image, so
                // scrolling does not move the reference point. A drag 50 px to the right scrolls
                // 50 px to the left, so the content follows the pointer.
                Vector diff = e.GetPosition(this) - startDragPoint;
                scrollViewer.ScrollToHorizontalOffset(scrollStartOffset.X - diff.X);
                scrollViewer.ScrollToVerticalOffset(scrollStartOffset.Y - diff.Y);
            }
        }
        private void BtnMinification_Click(object sender, RoutedEventArgs e)
        {
            // The zoom buttons pass (0,0) as the pointer position for AdjustScrollOffset.
            SetMouseWheel(new Point(0, 0), 0.9);
        }

        private void BtnBlowUp_Click(object sender, RoutedEventArgs e)
        {
            SetMouseWheel(new Point(0, 0), 1.1);
        }


        private void scrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
        }
        /// <summary>
        /// Both boxes must hold positive integers before anything is resized. These boxes are not
        /// linked by aspectRatio.
        /// </summary>
        private void txtWidth_TextChanged(object sender, TextChangedEventArgs e)
        {

            if (!int.TryParse(txtWidth.Text, out int newWidth)) return;
            if (newWidth <= 0) return;

            if (!int.TryParse(txtHeight.Text, out int newHeight)) return;
            if (newHeight <= 0) return;
            ResizeImage(newWidth, newHeight);
        }
        /// <summary>
        /// Changes only the display size of ImageControl; the pixels are not resampled. The export
        /// still writes editableBitmap at its own pixel size. The zoom transform multiplies this
        /// display size on screen.
        /// </summary>
        private void ResizeImage(int newWidth, int newHeight)
        {
            if (originalBitmap == null || IsCR2) return;
            // 克隆 editableBitmap, so the adjustments and flips shown stay shown
            WriteableBitmap editableClone = new WriteableBitmap(editableBitmap);

            // 更新显示控件的大小
            ImageControl.Width = newWidth;
            ImageControl.Height = newHeight;

            // 设置更新后的图像到显示控件
            ImageControl.Source = editableClone;

        }
        private void txtHeight_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!int.TryParse(txtHeight.Text, out int newHeight)) return;
            if (newHeight <= 0) return;
            if (!int.TryParse(txtWidth.Text, out int newWidth)) return;
            if (newWidth <= 0) return;

            ResizeImage(newWidth, newHeight);
        }

        /// <summary>
        /// Example with aspectRatio 1.333: typing 150 here sets txtbl1 to (int)(150 x 1.333) = 200
        /// and resizes to 200 x 150.
        /// </summary>
        private void Txtbl2_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!int.TryParse(txtbl2.Text, out int value)) return;
            if (value <= 0) return;

            int result = (int)(value * aspectRatio);

            // Txtbl1_TextChanged is detached while txtbl1 is set, so it does not recompute txtbl2
            // and truncate the typed value away.
            txtbl1.TextChanged -= Txtbl1_TextChanged;
            txtbl1.Text = result.ToString();
            txtbl1.TextChanged += Txtbl1_TextChanged;
            ResizeImage(result, value);
        }

        private void Txtbl1_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!int.TryParse(txtbl1.Text, out int value)) return;
            if (value <= 0) return;
            // Example with aspectRatio 1.333: 200 gives (int)(200 / 1.333) = 150, so 200 x 150.
            int result = (int)(value / aspectRatio);

            txtbl2.TextChanged -= Txtbl2_TextChanged;
            txtbl2.Text = result.ToString();
            txtbl2.TextChanged += Txtbl2_TextChanged;
            ResizeImage(value, result);
        }

        /// <summary>
        /// Checks the current text with the typed text appended, ignoring the caret position and
        /// any selection. The pattern allows an optional sign, digits and one decimal part: "12"
        /// plus "." passes, and "1.2" plus "." is blocked. A decimal such as "12." fails
        /// int.TryParse in the TextChanged handlers, so no resize follows until the text is an
        /// integer again.
        /// </summary>
        private bool IsTextAllowed(string currentText, string newText)
        {
            string fulltext = currentText + newText;
            Regex regex = new Regex(@"^[+-]?\d*(\.\d*)?$");

            return regex.IsMatch(fulltext);
        }

        private void txtWidth_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                // Setting Handled stops the typed text from reaching the box.
                e.Handled = !IsTextAllowed(textBox.Text, e.Text);
            }
        }
        private void BtnDC_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the same VIP check as BtnPrint_Click. Exporting goes through
                // ImageDcSettingWindow, whose DCChange event supplies the target path.
                if (!MainWindow.Current.IsVip())
                {
                    MainWindow.Current.MaskinVis.Visibility = Visibility.Visible;
                    var frm = new ViewImageKing360.StaticForm.NoVIPWindow();
                    try
                    {
                        frm.Owner = System.Windows.Application.Current.MainWindow;
                    }
                    catch { }
                    bool? res = frm.ShowDialog();
                    if (res == false)
                    {
                        MainWindow.Current.MaskinVis.Visibility = Visibility.Hidden;
                    }
                    return;
                }
                MainWindow.Current.MaskinVis.Visibility = Visibility.Visible;
                var frmdc = new ViewImageKing360.StaticForm.ImageDcSettingWindow(ImagePath);
                frmdc.DCChange += ImageDcSetting_DCChange;
                frmdc.ShowDialog();
                // The mask is also hidden in SaveWriteableBitmapToFile after a successful save.
                MainWindow.Current.MaskinVis.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
                MainWindow.Current.MaskinVis.Visibility = Visibility.Hidden;
            }
        }

        private void ImageDcSetting_DCChange(string obj)
        {
            // The export writes editableBitmap, the bitmap last shown by adjustments, rotation or
            // flips. A CR2 file has none, so the image shown is written.
            SaveWriteableBitmapToFile(editableBitmap ?? new WriteableBitmap((BitmapSource)ImageControl.Source), obj);
        }
        /// <summary>
        /// Chooses the encoder from the lower-cased extension. Any extension not listed, ".tif"
        /// included, is saved as JPEG after its extension is replaced with ".jpg". FileMode.Create
        /// overwrites an existing file.
        /// </summary>
        private void SaveWriteableBitmapToFile(WriteableBitmap bitmap, string filePath)
        {
            try
            {
                string ext = Path.GetExtension(filePath)?.ToLower();
                BitmapEncoder encoder = null;
                switch (ext)
                {
                    case ".jpg":
                    case ".jpeg":
                        encoder = new JpegBitmapEncoder();
                        break;
                    case ".png":
                        encoder = new PngBitmapEncoder();
                        break;
                    case ".bmp":
                        encoder = new BmpBitmapEncoder();
                        break;
                    case ".tiff":
                        encoder = new TiffBitmapEncoder();
                        break;
                    case ".gif":
                        encoder = new GifBitmapEncoder();
                        break;
                    default:
                        // 默认按 JPG 保存
                        filePath = filePath.Replace(ext, ".jpg");
                        encoder = new JpegBitmapEncoder();
                        break;
                }

                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var fs = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(fs);
                }
                // SetFreeTimesComplete(1) runs after each successful save unless UserConfig is set
                // with isreg equal to 1.
                if (AssemblyInfoHelpBase.UserConfig == null || AssemblyInfoHelpBase.UserConfig.isreg != 1)
                {
                    ViewImageMenuHelpBase.SetFreeTimesComplete(1);
                }

                // Runs only when the save did not throw, so Explorer opens only on a file that was
                // written.
                FileHelperBase.OpenFolderAndSelectFile(filePath);
                MainWindow.Current.MaskinVis.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }

        }

        /// <summary>
        /// Pre-decrement moves to the previous entry before reading it. Index 2 shows entry 1, and
        /// index 0 does nothing.
        /// </summary>
        private void BtnSYZ_Click(object sender, RoutedEventArgs e)
        {
            if (listImageIndex <= 0) return;

            string pic = listImageArray[--this.listImageIndex];
            LoadImage(pic);
        }

        private void BtnXYZ_Click(object sender, RoutedEventArgs e)
        {
            // On an empty list Count - 1 is -1, so this returns. With 3 entries and index 2 it
            // also returns, and with index 1 it shows entry 2.
            if (listImageIndex >= listImageArray.Count - 1) return;
            string pic = listImageArray[++this.listImageIndex];
            if (listImageIndex < 0) { listImageIndex = 0; }
            LoadImage(pic);
        }
    }
}
