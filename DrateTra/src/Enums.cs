/*
 * Explicit values fix each member's integer, so reordering the members cannot change them.
 */
namespace DrateTra
{
    internal enum Kind
    {
        ZaloDefault = 0,
        ZaloProfile = 1,
        ZaloOtherUser = 2,
        LarkApp = 3,
        Web = 4,
        PcApp = 5
    }

    internal enum UpdateState
    {
        NotConfigured = 0,
        UpToDate = 1,
        Available = 2,
        Failed = 3
    }
}
