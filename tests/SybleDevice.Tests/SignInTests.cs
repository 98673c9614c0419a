/*
 * Tests the sign-in flow of DeviceConfigContract using the Cloud helper, which supplies config
 * sections, a server whose settings tests can change, a sign-in shortcut and a token file reader.
 * Each test builds a fresh section and wraps it in a DeviceConfigService. It then drives the
 * contract through authorization checks, sign-in, token refresh, user info and sign-out, and
 * inspects the files named by the section's appTokenFilePath and userTokenFilePath keys. The scope
 * test changes shared server state, so it restores GrantedScope in a finally block.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SybleDeviceConfiger;
using Syble.DeviceUtility;
using Xunit;
using ZwSybleConfiger;
using ZwSybleCore;

namespace SybleDevice.Tests
{
    public class SignInTests
    {
        [Fact]
        public void SignInWritesBothTokenFilesAndAuthorizes()
        {
            ConfigSection section = Cloud.NewSection();
            DeviceConfigContract contract = new DeviceConfigContract();
            // Before any sign-in, authorization is required both for a fresh section and for an
            // empty ConfigSection.
            Assert.True(contract.IsAuthorizationRequired(new DeviceConfigService(section)));
            Assert.True(contract.IsAuthorizationRequired(new DeviceConfigService(new ConfigSection())));

            Assert.True(contract.RequireAuthorization(new ApplicationAuthID(), new DeviceConfigService(section)));
            Assert.True(contract.IsAuthorized);
            // The app token file holds the access token on its first line and the refresh token on
            // its second.
            string[] app = Cloud.Tokens(section, "appTokenFilePath");
            Assert.Equal(contract.AccessGrantInfo.AccessToken, app[0]);
            Assert.Equal(contract.AccessGrantInfo.RefreshToken, app[1]);
            // The user token file is expected to hold exactly these two client lines.
            Assert.Equal(new[] { "YOUR_CLIENT_ID", "YOUR_CLIENT_SECRET" }, Cloud.Tokens(section, "userTokenFilePath"));
        }

        [Fact]
        public void SignInWithoutTheDriveScopeFailsWithAnErrorCodeReadOnce()
        {
            Cloud.Server.GrantedScope = "openid profile";
            try
            {
                DeviceConfigContract contract = new DeviceConfigContract();
                // The server grants only "openid profile", without the drive scope, so sign-in
                // must return false.
                Assert.False(contract.RequireAuthorization(new ApplicationAuthID(), new DeviceConfigService(Cloud.NewSection())));
                Assert.False(contract.IsAuthorized);
                Assert.Equal((int)ErrorCode.FAILED_OAUTH2_AUTH, contract.GetLastErrorCode());
                // Reading the error code clears it, so a second call returns NONE.
                Assert.Equal((int)ErrorCode.NONE, contract.GetLastErrorCode());
            }
            finally
            {
                // Resetting to null keeps the narrowed scope from leaking into other tests that
                // share Cloud.Server.
                Cloud.Server.GrantedScope = null;
            }
        }

        [Fact]
        public void SavedTokensSignInQuietly()
        {
            ConfigSection section = Cloud.NewSection();
            Cloud.SignIn(section);
            DeviceConfigContract later = new DeviceConfigContract();
            Assert.False(later.IsAuthorizationRequired(new DeviceConfigService(section)));
            Assert.True(later.IsAuthorized);

            // Replacing the saved tokens with a refresh token the server does not know makes a new
            // contract require sign-in again.
            System.IO.File.WriteAllLines(section.GetValue("appTokenFilePath"), new[] { "stale", "unknown-refresh-token" });
            Assert.True(new DeviceConfigContract().IsAuthorizationRequired(new DeviceConfigService(section)));
        }

        [Fact]
        public void UserInfoGivesTheDriveUserOnlyAfterSignIn()
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            Assert.False(new DeviceConfigContract().GetAuthorizedUserInfo(info));

            DeviceConfigContract contract = Cloud.SignIn(Cloud.NewSection());
            // A null dictionary gives false even when the contract is signed in.
            Assert.False(contract.GetAuthorizedUserInfo(null));
            Assert.True(contract.GetAuthorizedUserInfo(info));
            Assert.Equal(Cloud.Server.UserName, info["UserName"]);
        }

        [Fact]
        public async Task TokenRefreshWritesANewAccessToken()
        {
            ConfigSection section = Cloud.NewSection();
            DeviceConfigContract contract = Cloud.SignIn(section);
            string[] before = Cloud.Tokens(section, "appTokenFilePath");
            await contract.OnTokenExpired();
            string[] after = Cloud.Tokens(section, "appTokenFilePath");
            // A refresh changes only the access token line, and the refresh token stays the same.
            Assert.NotEqual(before[0], after[0]);
            Assert.Equal(before[1], after[1]);
        }

        [Fact]
        public void ForcedSignOutNeedsSignInAgainAndDeviceInfoStampsTheId()
        {
            ConfigSection section = Cloud.NewSection();
            DeviceConfigContract contract = Cloud.SignIn(section);
            contract.ModifyConfigWithDeviceInfo(new DeviceConfigService(section));
            // Stamping device info writes "Huawei" into the section's id key.
            Assert.Equal("Huawei", section.GetValue("id"));

            contract.ForceLogoff();
            Assert.False(contract.IsAuthorized);
            // After ForceLogoff, the saved tokens no longer sign in a new contract.
            Assert.True(new DeviceConfigContract().IsAuthorizationRequired(new DeviceConfigService(section)));

            DeviceConfigContract signedIn = Cloud.SignIn(Cloud.NewSection());
            signedIn.Logoff();
            Assert.False(signedIn.IsAuthorized);
            // A second Logoff on a signed-out contract must not throw, or the test fails.
            signedIn.Logoff();
        }
    }
}
