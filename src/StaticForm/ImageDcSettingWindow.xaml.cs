namespace ViewImageKing360.StaticForm
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// 导出设置. 导出 raises DCChange with folder\name.format, then closes.
    /// </summary>
    public partial class ImageDcSettingWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ImageDcSettingWindow"/> class.
        /// </summary>
        /// <param name="imagePath">The image being exported; its name is the default file name.</param>
        public ImageDcSettingWindow(string imagePath)
        {
            this.InitializeComponent();
            Win32_WindowHandle.CenterWindowToTarget(this);
            this.TbxFolder.Text = AssemblyInfoHelpBase.OutDefaultPath;
            this.TbxFileName.Text = Path.GetFileNameWithoutExtension(imagePath);
        }

        /// <summary>
        /// Raised with the full path of the file to write.
        /// </summary>
        public event Action<string> DCChange;

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = this.TbxFolder.Text })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.TbxFolder.Text = dialog.SelectedPath;
                }
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            string folder = this.TbxFolder.Text.Trim();
            string fileName = this.TbxFileName.Text.Trim();
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(fileName))
            {
                MessageBox.Show("请填写保存位置和文件名", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string format = ((ComboBoxItem)this.CbxFormat.SelectedItem).Content.ToString();
            this.DCChange?.Invoke(Path.Combine(folder, $"{fileName}.{format}"));
            this.Close();
        }
    }
}
