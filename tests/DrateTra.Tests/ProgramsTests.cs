/*
 * Programs keeping the file she picked in the test folder's duong-dan.txt: only the program's own
 * file is taken, a shortcut counts as the file it points at, and Forget drops her choice.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace DrateTra.Tests
{
    /// <summary>
    /// Each test clears the store with StoreTests.Fresh, then writes empty program files into new
    /// GUID-named folders under the test folder and hands their paths to Programs. Remember's
    /// answer says whether a path was kept. Of, Chosen and Usual are then read back to see which
    /// kinds share the choice and what is left once Forget has run. Shortcut writes a minimal .lnk
    /// whose local base path names a file, so Remember can be shown resolving it. The xUnit
    /// collection keeps these tests from running in parallel with others in the same collection.
    /// </summary>
    [Collection("Data folder")]
    public class ProgramsTests
    {
        private static string Program(string name)
        {
            // A fresh folder on every call lets two files of one name exist side by side, as the
            // shortcut test needs for its Zalo.exe and Lark.exe.
            string folder = Path.Combine(TestFolder.Path, "may", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, "");
            return file;
        }

        [Fact]
        public void RememberKeepsOnlyTheProgramItselfUntilForgotten()
        {
            StoreTests.Fresh();
            string zalo = Program("Zalo.exe");
            // Lark.exe is turned down for a Zalo kind, because its file name is not Zalo's.
            Assert.False(Programs.Remember(Kind.ZaloDefault, Program("Lark.exe")));
            // This Zalo.exe path names a file this test never wrote, and it is turned down as
            // well.
            Assert.False(Programs.Remember(Kind.ZaloDefault, Path.Combine(TestFolder.Path, "Zalo.exe")));
            // The choice is stored under ZaloProfile and read back under ZaloDefault and
            // ZaloOtherUser, so the Zalo kinds share a single choice.
            Assert.True(Programs.Remember(Kind.ZaloProfile, zalo));
            Assert.Equal(zalo, Programs.Of(Kind.ZaloDefault));
            Assert.Equal(zalo, Programs.Chosen(Kind.ZaloOtherUser));
            Assert.Null(Programs.Chosen(Kind.LarkApp));
            // RememberCluega turns down the Zalo file that Remember just took.
            Assert.False(Programs.RememberCluega(zalo));

            Programs.Forget(Kind.ZaloDefault);
            Assert.Null(Programs.Chosen(Kind.ZaloDefault));
            // After Forget, Of falls back to Usual only when that file exists, and otherwise gives
            // null.
            Assert.Equal(File.Exists(Programs.Usual(Kind.ZaloDefault)) ? Programs.Usual(Kind.ZaloDefault) : null, Programs.Of(Kind.ZaloDefault));
        }

        // A shell link with only LinkInfo and its local base path, as MS-SHLLINK lays it out.
        private static string Shortcut(string target)
        {
            // The local base path is a zero-terminated string in the system's default code page.
            byte[] path = Encoding.Default.GetBytes(target + "\0");
            string lnk = Path.Combine(TestFolder.Path, "may", Guid.NewGuid().ToString("N") + ".lnk");
            using (BinaryWriter w = new BinaryWriter(File.Create(lnk)))
            {
                // The header is 0x4C bytes long, and its first field holds that same size. Every
                // byte that is not set here stays zero.
                byte[] header = new byte[0x4C];
                header[0] = 0x4C;
                header[0x14] = 2;                                   // HasLinkInfo
                w.Write(header);
                // This total covers the 0x1C-byte LinkInfo header, the path with its own
                // terminator, and the single zero byte written last.
                w.Write(0x1C + path.Length + 1);                    // LinkInfoSize
                w.Write(0x1C);                                      // LinkInfoHeaderSize
                w.Write(1);                                         // VolumeIDAndLocalBasePath
                w.Write(0);                                         // VolumeIDOffset
                w.Write(0x1C);                                      // LocalBasePathOffset
                w.Write(0);                                         // CommonNetworkRelativeLinkOffset
                // This points at the lone zero byte written last, so nothing follows the base
                // path.
                w.Write(0x1C + path.Length);                        // CommonPathSuffixOffset
                w.Write(path);
                w.Write((byte)0);
            }
            return lnk;
        }

        [Fact]
        public void RememberFollowsAShortcutToTheProgram()
        {
            StoreTests.Fresh();
            string lark = Program("Lark.exe");
            // A shortcut to Zalo.exe is refused for LarkApp, so the check applies to the file the
            // link points at, not to the .lnk file.
            Assert.False(Programs.Remember(Kind.LarkApp, Shortcut(Program("Zalo.exe"))));
            Assert.True(Programs.Remember(Kind.LarkApp, Shortcut(lark)));
            Assert.Equal(lark, Programs.Chosen(Kind.LarkApp));
            // Lark() returns the file chosen for LarkApp.
            Assert.Equal(lark, Programs.Lark());
        }
    }
}
