/*
 * A site's notification permission written into a browser profile's preferences and read back,
 * by origin, with the profile's other preferences kept.
 */
using System;
using System.IO;
using Xunit;

namespace DrateTra.Tests
{
    public class WebPermissionTests
    {
        [Fact]
        public void ReadGivesWhatWriteSetForTheSite()
        {
            // The Guid gives each test a new folder name, and Read on it gives 0 before anything
            // has been written.
            string profile = Path.Combine(Path.GetTempPath(), "dratetra-quyen-" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.Equal(0, WebPermission.Read(profile, "https://www.facebook.com/messages"));
                var json = WebPermission.Load(profile);
                // A download preference is set before Write, to show that Write keeps the
                // preferences it does not touch.
                WebPermission.Child(json, "download", true)["prompt_for_download"] = false;
                WebPermission.Save(profile, json);

                WebPermission.Write(profile, "https://www.facebook.com/messages", 2);
                // Written at /messages and read at the site's root: the permission is kept per
                // origin.
                Assert.Equal(2, WebPermission.Read(profile, "https://www.facebook.com/"));
                Assert.Equal(0, WebPermission.Read(profile, "https://web.telegram.org/"));
                // A second Write to the same origin replaces 2 with 1.
                WebPermission.Write(profile, "https://www.facebook.com/", 1);
                Assert.Equal(1, WebPermission.Read(profile, "https://www.facebook.com/messages"));
                Assert.Equal(false, WebPermission.Child(WebPermission.Load(profile), "download", false)["prompt_for_download"]);
            }
            finally
            {
                if (Directory.Exists(profile)) Directory.Delete(profile, true);
            }
        }
    }
}
