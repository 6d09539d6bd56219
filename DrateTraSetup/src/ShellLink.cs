/*
 * The shell's shell-link class that Shortcut creates. Creating it goes through CoCreateInstance
 * with this class id, and Shortcut reaches it through IShellLinkW and IPersistFile.
 */
using System.Runtime.InteropServices;

namespace DrateTraSetup
{
    internal static partial class Setup
    {
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink { }
    }
}
