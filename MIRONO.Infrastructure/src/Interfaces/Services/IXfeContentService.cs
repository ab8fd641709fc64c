/*
 * Content service with start and stop, a busy flag, content listeners, update request data and a
 * content folder path.
 */
using System.Collections.Generic;
using Xfe.Infrastructure.Update;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IXfeContentService
    {
        bool Busy { get; }
        IList<IListenForContent> ContentListeners { get; }
        UpdateRequestData RequestData { get; }
        void Start();
        void Stop();
        string GetContentFolder();
    }
}
