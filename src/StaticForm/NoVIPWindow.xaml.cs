namespace ViewImageKing360.StaticForm
{
    using System.Windows;

    /// <summary>
    /// 免费次数用完. Both buttons end the dialog with DialogResult false, so the caller clears its
    /// mask.
    /// </summary>
    public partial class NoVIPWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NoVIPWindow"/> class.
        /// </summary>
        public NoVIPWindow()
        {
            this.InitializeComponent();
            Win32_WindowHandle.CenterWindowToTarget(this);
        }

        private void BtnOpenVip_Click(object sender, RoutedEventArgs e)
        {
            var openVIPWindow = new OpenVIPWindow(0)
            {
                Owner = this,
            };
            openVIPWindow.ShowDialog();
            this.DialogResult = false;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
