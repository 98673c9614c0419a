/*
 * Checks small plug-in parts that need no server: reading the sign-in redirect, splitting paths,
 * and the factory's rules on id and path.
 */
using System;
using BeldeVio;
using SybleDevice;
using SybleDeviceConfiger;
using Xunit;
using ZwSybleCore;

namespace SybleDevice.Tests
{
    public class PartsTests
    {
        [Fact]
        public void AuthResultReadsTheCodeOrTheErrorWithItsDescriptionUnescaped()
        {
            AuthResult ok = new AuthResult(new Uri("https://www.redirect.example/?code=abc%2B1"));
            // The code is kept percent-escaped ("abc%2B1"), while error_description below is
            // unescaped.
            Assert.Equal("abc%2B1", ok.AuthorizeCode);
            Assert.Null(ok.ErrorCode);

            AuthResult failed = new AuthResult(new Uri("https://www.redirect.example/?error=access_denied&error_description=user%20said%20no"));
            Assert.Null(failed.AuthorizeCode);
            Assert.Equal("access_denied", failed.ErrorCode);
            Assert.Equal("user said no", failed.ErrorDescription);
        }

        [Fact]
        public void PathObjectSplitsAtTheLastSeparatorOrTakesABareName()
        {
            PathObject nested = new PathObject("a/b/c.dwg");
            Assert.Equal("a/b", nested.Directory);
            Assert.Equal("c.dwg", nested.Name);
            Assert.Equal("a/b/c.dwg", nested.FullPath);

            PathObject bare = new PathObject("c.dwg");
            Assert.Equal(string.Empty, bare.Directory);
            // A bare name gives an empty Directory, and FullPath still joins them with a slash
            // ("/c.dwg").
            Assert.Equal("/c.dwg", bare.FullPath);
        }

        [Fact]
        public void FactoryPutsTheDeviceUnderTheAppFolderAndNeedsAnId()
        {
            ConfigSection section = new ConfigSection();
            section.SetValue("path", "/projects/site/");
            section.SetValue("appTokenFilePath", "app.token");
            section.SetValue("userTokenFilePath", "user.token");
            // Without an id the factory gives null.
            Assert.Null(new Factory().CreateDevice(section));

            section.SetValue("id", "dev1");
            // The trailing slash is dropped and the path is placed under "/apps/ZALDELIX".
            Assert.Equal("/apps/ZALDELIX/projects/site", new Factory().CreateDevice(section).Path);
        }
    }
}
