/*
 * Checks that the login fields survive Save and Reload and that Reload builds a new instance. Also
 * checks that Delete followed by Reload leaves a logged-out user.
 */
using GifClient.Util;
using Xunit;

namespace GifAdvanced.Tests
{
    public class UserConfigTests
    {
        [Fact]
        public void LoginIsSavedReadBackAndDeleted()
        {
            using var dir = new TestDir();
            var user = UserConfig.Instance;
            user.Uid = "42";
            user.OpenKey = "key";
            user.Nickname = "Tester";
            user.PackDay = 30;
            user.IsLogin = true;
            UserConfig.Save();

            UserConfig.Reload();
            Assert.NotSame(user, UserConfig.Instance);
            Assert.Equal(("42", "key", "Tester", 30, true), (UserConfig.Instance.Uid, UserConfig.Instance.OpenKey, UserConfig.Instance.Nickname, UserConfig.Instance.PackDay, UserConfig.Instance.IsLogin));
            // With IsLogin set and PackDay at 30, IsVip is expected to read true.
            Assert.True(UserConfig.Instance.IsVip);

            // After Delete, the next Reload gives a default instance with no Uid, and both IsLogin
            // and IsVip are false.
            UserConfig.Delete();
            UserConfig.Reload();
            Assert.Null(UserConfig.Instance.Uid);
            Assert.False(UserConfig.Instance.IsLogin);
            Assert.False(UserConfig.Instance.IsVip);
        }
    }
}
