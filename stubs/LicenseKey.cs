// Stand-in for the licence check of outside code: no licence can be had here, so it always refuses.
namespace briefnt
{
    public static class LicenseKey
    {
        public static bool rOk()
        {
            return false;
        }
    }
}
