/*
 * Maps a listener type to a listener. Web and WebAPI both get the web listener, Usb and
 * LocalStaged both get the USB listener, and any other type returns null.
 */
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Infrastructure.Update;

namespace Mirono.Services.Update
{
    public class UpdateListenerFactory
    {
        public static UpdateListener GetUpdateListener(UpdateListenerType _type, IXfeUpdateService service)
        {
            if (_type == UpdateListenerType.Web || _type == UpdateListenerType.WebAPI)
            {
                return new WebUpdateListener(service);
            }
            if (_type == UpdateListenerType.Usb || _type == UpdateListenerType.LocalStaged)
            {
                return new UsbUpdateListener(service);
            }
            return null;
        }
    }
}
