/*
 * Automation peer that reports the default children plus the nearest visual-tree descendants that
 * can produce their own peer. GetChildrenCore gets these from GetChildPeers. GetChildPeers stops
 * at each element that yields a peer and recurses through elements that don't. Only peers not
 * already in the list are appended.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;

namespace MIRONO.Infrastructure.Helpers
{
    public class GenericAutomationPeer : UIElementAutomationPeer
    {
        public GenericAutomationPeer(UIElement owner) : base(owner)
        { }

        #region Methods

        protected override List<AutomationPeer> GetChildrenCore()
        {
            List<AutomationPeer> l = base.GetChildrenCore();
            // The base may return null when there are no children, so a new list is started.
            if (l == null)
            {
                l = new List<AutomationPeer>();
            }
            foreach (AutomationPeer p in GetChildPeers(Owner as UIElement))
            {
                if (!l.Contains(p))
                {
                    l.Add(p);
                }
            }
            return l;
        }

        private IEnumerable<AutomationPeer> GetChildPeers(UIElement element)
        {
            List<AutomationPeer> peers = new List<AutomationPeer>();
            for (int ix = 0; ix < VisualTreeHelper.GetChildrenCount(element); ++ix)
            {
                UIElement child = VisualTreeHelper.GetChild(element, ix) as UIElement;
                if (child != null)
                {
                    AutomationPeer p = CreatePeerForElement(child);
                    if (p != null)
                    {
                        peers.Add(p);
                    }
                    else
                    {
                        // An element with no peer is passed through: its descendants are searched
                        // in its place.
                        peers.AddRange(GetChildPeers(child));
                    }
                }
            }
            return peers;
        }

        #endregion Methods
    }
}
