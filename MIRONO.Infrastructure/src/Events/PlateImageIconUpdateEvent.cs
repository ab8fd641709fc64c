using Microsoft.Practices.Prism.Events;
using System.Collections.Generic;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// provides notification to UI view that it must update the set of image icons on it
    /// </summary>
    public class PlateImageIconListUpdateEvent : CompositePresentationEvent<ImageIconListUpdateArgs>
    {
    }

    /// <summary>
    /// Holds the caller's list itself, not a copy, so later edits to that list show through.
    /// </summary>
    public class ImageIconListUpdateArgs
    {
        public List<ImageIconType> IconList { get; private set; }

        /// <summary>
        /// A null list is stored as given; subscribers must allow for it.
        /// </summary>
        public ImageIconListUpdateArgs(List<ImageIconType> iconList) 
        {
            this.IconList = iconList;
        }
    }
}
