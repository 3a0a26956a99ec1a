namespace ViewImageKing360.MvvM.Model
{
    /// <summary>
    /// The stored user record. The lower-case names are those of the server's JSON.
    /// </summary>
    public class UserConfingModel
    {
        public string username { get; set; }

        public string logintype { get; set; }

        public string openid { get; set; }

        public string code { get; set; }

        /// <summary>
        /// 1 while a membership runs.
        /// </summary>
        public int isreg { get; set; }

        public string expiretime { get; set; }
    }
}
