/*
 * A browser profile's preferences (Default\Preferences under the --user-data-dir that Launcher
 * gives each web account) read as a JSON dictionary and written back whole. A site's notification
 * permission sits in profile.content_settings.exceptions.notifications under the pattern
 * "scheme://host:port,*", with setting 1 for allowed and 2 for blocked. Read gives 0 when the
 * site has no setting. Only written while the profile's browser is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DrateTra
{
    static class WebPermission
    {
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        static string PreferencesOf(string profile) { return Path.Combine(profile, @"Default\Preferences"); }

        // A missing or unreadable file gives an empty dictionary, so the first write creates it.
        public static Dictionary<string, object> Load(string profile)
        {
            string file = PreferencesOf(profile);
            if (!File.Exists(file)) return new Dictionary<string, object>();
            try
            {
                return Json().DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>
                    ?? new Dictionary<string, object>();
            }
            catch (ArgumentException)
            {
                return new Dictionary<string, object>();
            }
        }

        // The named object inside json; with create, a missing or non-object value becomes a new
        // empty one, otherwise that gives null.
        public static Dictionary<string, object> Child(Dictionary<string, object> json, string name, bool create)
        {
            object value;
            var child = json.TryGetValue(name, out value) ? value as Dictionary<string, object> : null;
            if (child == null && create) json[name] = child = new Dictionary<string, object>();
            return child;
        }

        public static void Save(string profile, Dictionary<string, object> json)
        {
            string file = PreferencesOf(profile);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, Json().Serialize(json), new UTF8Encoding(false));
        }

        // The exceptions list of notification settings, walked down from the top.
        static Dictionary<string, object> Sites(Dictionary<string, object> json, bool create)
        {
            foreach (string name in new[] { "profile", "content_settings", "exceptions", "notifications" })
            {
                json = Child(json, name, create);
                if (json == null) return null;
            }
            return json;
        }

        // Chrome's pattern for one origin: https://www.facebook.com/messages gives
        // "https://www.facebook.com:443,*".
        static string Pattern(string url)
        {
            Uri u = new Uri(url);
            return u.Scheme + "://" + u.Host + ":" + u.Port + ",*";
        }

        // 0 unset, 1 allowed, 2 blocked.
        public static int Read(string profile, string url)
        {
            var sites = Sites(Load(profile), false);
            var site = sites == null ? null : Child(sites, Pattern(url), false);
            object setting;
            if (site == null || !site.TryGetValue("setting", out setting)) return 0;
            return 1.Equals(setting) || 2.Equals(setting) ? (int)setting : 0;
        }

        public static void Write(string profile, string url, int value)
        {
            var json = Load(profile);
            var site = Child(Sites(json, true), Pattern(url), true);
            site["setting"] = value;
            // The browser keeps the time of the change in microseconds since 1601, as a string.
            site["last_modified"] = ((DateTime.UtcNow.Ticks - new DateTime(1601, 1, 1).Ticks) / 10).ToString();
            Save(profile, json);
        }
    }
}
