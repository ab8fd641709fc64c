/*
 * Wireless cipher codes; WPA_UseGroup and RSN_UseGroup both equal 256, and the IHV range fills the
 * top half of uint.
 */
namespace MIRONO.Infrastructure.Helpers
{
    public enum CipherType : uint
    {
        None = 0,
        WEP40 = 1,
        TKIP = 2,
        CCMP = 4,
        WEP104 = 5,
        WPA_UseGroup = 256,
        RSN_UseGroup = 256,
        WEP = 257,
        IHV_Start = 0x80000000,
        IHV_End = 0xffffffff
    }
}
