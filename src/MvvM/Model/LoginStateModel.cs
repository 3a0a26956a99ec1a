namespace ViewImageKing360.MvvM.Model
{
    /// <summary>
    /// The membership state that users.ashx answers.
    /// </summary>
    public class LoginStateModel
    {
        /// <summary>
        /// 1 while a membership runs.
        /// </summary>
        public int isreg { get; set; }

        public string expiretime { get; set; }
    }
}
