/*
 * Checks that a user record stored in encrypted form reads back through GetUserConfig, both for a
 * signed-in user and for the blank sign-out record. It also checks that unencrypted JSON reads as
 * no user. Store mirrors how the program saves a user: serialize to JSON, encrypt, then pass the
 * text to SetUserData.
 */
using Newtonsoft.Json;
using ViewImageKing360;
using ViewImageKing360.MvvM.Model;
using Xunit;

namespace ViewImageKing360.Tests
{
    public class StoredUserTests
    {
        [Fact]
        public void SignInRecordAndSignOutBlankRecordComeBack()
        {
            // As LoginWindow stores a signed-in user.
            Store(new UserConfingModel { username = "张三", logintype = "1", openid = "abc123", code = AssemblyInfoHelpBase.Devicecode, isreg = 1, expiretime = "2030-01-01 00:00:00" });
            // GetUserConfig reads back what SetUserData stored, so the asserted values are those
            // passed to Store just above.
            var signedIn = AssemblyInfoHelpBase.GetUserConfig();
            Assert.Equal("张三", signedIn.username);
            Assert.Equal("abc123", signedIn.openid);
            Assert.Equal(1, signedIn.isreg);
            Assert.Equal("2030-01-01 00:00:00", signedIn.expiretime);

            // As MainWindow.btnOutLogin_Click stores the sign-out.
            Store(new UserConfingModel { username = string.Empty, logintype = signedIn.logintype, openid = string.Empty, code = string.Empty, isreg = 0, expiretime = null });
            var signedOut = AssemblyInfoHelpBase.GetUserConfig();
            Assert.Equal(string.Empty, signedOut.openid);
            Assert.Equal(0, signedOut.isreg);
            Assert.Null(signedOut.expiretime);
        }

        [Fact]
        public void ARecordThatDoesNotDecryptReadsAsNoUser()
        {
            // The JSON is stored without encryption, so GetUserConfig must return null instead of
            // throwing.
            UserConfigHelperBase.SetUserData(JsonConvert.SerializeObject(new UserConfingModel { openid = "abc123", isreg = 1 }));
            Assert.Null(AssemblyInfoHelpBase.GetUserConfig());
        }

        private static void Store(UserConfingModel user)
        {
            // The order matters: the JSON is serialized first and then encrypted, since
            // GetUserConfig expects encrypted text.
            UserConfigHelperBase.SetUserData(EncryptionHelperBase.Encrypt(JsonConvert.SerializeObject(user)));
        }
    }
}
