namespace ViewImageKing360.StaticForm
{
    using System.Windows;

    /// <summary>
    /// 会员到期. 立即续费 closes with DialogResult true, and the caller then opens OpenVIPWindow.
    /// </summary>
    public partial class VIPExpiredWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VIPExpiredWindow"/> class.
        /// </summary>
        /// <param name="expireDate">The date the membership ended.</param>
        public VIPExpiredWindow(string expireDate)
        {
            this.InitializeComponent();
            Win32_WindowHandle.CenterWindowToTarget(this);
            this.TbkExpireDate.Text = $"您的会员已于 {expireDate} 到期，续费后可继续不限次数导出和打印。";
        }

        private void BtnRenew_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
