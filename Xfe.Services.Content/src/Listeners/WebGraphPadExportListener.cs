/*
 * Adds no behaviour of its own. It only passes the service to the ContentListener base
 * constructor, sets no Deployer and subscribes to nothing.
 */
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;

namespace Xfe.Services.Content.Listeners
{
    public class WebGraphPadExportListener : ContentListener
    {

        public WebGraphPadExportListener(IXfeContentService service): base(service)
        {

        }
    }
}
