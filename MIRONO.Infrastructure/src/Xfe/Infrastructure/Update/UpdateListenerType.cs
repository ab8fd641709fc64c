/*
 * Update sources: Web and Usb take the implicit values 0 and 1, then LocalStaged is 2 and WebAPI
 * is 3.
 */
namespace Xfe.Infrastructure.Update
{
    public enum UpdateListenerType
    {
        Web,
        Usb,
        LocalStaged = 2,
        WebAPI = 3
    }
}
