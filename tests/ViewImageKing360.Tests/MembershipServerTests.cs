/*
 * Runs the program's membership lookups against a local Server. The constructor starts the server
 * and points WebRequest.DefaultWebProxy at it, so the program's HTTP calls reach it. Dispose
 * restores the previous proxy and stops the server. Each test grants memberships on the server,
 * then checks what GetUserInfo and GetExpireDate return or what Post360SEMOcpc sends.
 */
using System;
using System.Net;
using MembershipServer;
using ViewImageKing360;
using Xunit;

namespace ViewImageKing360.Tests
{
    /// <summary>
    /// The program's own calls, sent through the default proxy to the stand-in server.
    /// </summary>
    public class MembershipServerTests : IDisposable
    {
        private readonly IWebProxy oldProxy = WebRequest.DefaultWebProxy;
        /// <summary>
        /// The server is created with port 0. The constructor reads Port back after Start, so the
        /// proxy URL uses whatever port the server actually took.
        /// </summary>
        private readonly Server server = new Server(0);

        public MembershipServerTests()
        {
            this.server.Start();
            WebRequest.DefaultWebProxy = new WebProxy($"http://127.0.0.1:{this.server.Port}");
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = this.oldProxy;
            this.server.Stop();
        }

        [Fact]
        public void UserInfoAnswersUnpaidUntilAMembershipIsGiven()
        {
            // A fresh random openid means no earlier membership record can match this user.
            string openid = Guid.NewGuid().ToString("N");
            var unpaid = AssemblyInfoHelpBase.GetUserInfo(openid, "张三", "1");
            Assert.Equal(0, unpaid.isreg);
            Assert.Null(unpaid.expiretime);

            var end = DateTime.Now.AddDays(30);
            this.server.GrantMembership(openid, end);
            var paid = AssemblyInfoHelpBase.GetUserInfo(openid, "张三", "1");
            Assert.Equal(1, paid.isreg);
            // expiretime comes back as a string, so the expected value is formatted the same way,
            // down to the second.
            Assert.Equal(end.ToString("yyyy-MM-dd HH:mm:ss"), paid.expiretime);
        }

        [Fact]
        public void ExpireDateAnswersTheEndOfAnEndedMembershipOnly()
        {
            var ended = DateTime.Now.AddDays(-1);
            this.server.GrantMembership("ended", ended);
            this.server.GrantMembership("running", DateTime.Now.AddDays(1));

            Assert.Equal(ended.ToString("yyyy-MM-dd HH:mm:ss"), HttpHelper.GetExpireDate("ended", AssemblyInfoHelpBase.Ptype));
            // GetExpireDate returns the end time only for a membership that has ended and returns
            // this marker text for one still running. An ended membership also reads as isreg 0.
            Assert.Equal("lanronor_null", HttpHelper.GetExpireDate("running", AssemblyInfoHelpBase.Ptype));
            Assert.Equal(0, AssemblyInfoHelpBase.GetUserInfo("ended", "李四", "1").isreg);
        }

        [Fact]
        public void OcpcReportSendsTheSettingsOcValue()
        {
            HttpHelper.Post360SEMOcpc();
            Assert.Equal(AssemblyInfoHelpBase.ConfigurationIni.Read_ini("OC", "Node"), this.server.LastOcpc);
            Assert.NotEmpty(this.server.LastOcpc);
        }

        [Fact]
        public void AnUnreachableServerThrowsForUserInfoButNotForTheOcpcReport()
        {
            // After the stop, the proxy points at a closed port. GetUserInfo must surface a
            // WebException there, while the OCPC report must return without throwing.
            this.server.Stop();
            Assert.ThrowsAny<WebException>(() => AssemblyInfoHelpBase.GetUserInfo("abc123", "张三", "1"));
            HttpHelper.Post360SEMOcpc();
        }
    }
}
