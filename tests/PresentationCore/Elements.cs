// Test helper: the WPF base types that the foundation's controls and animations derive from, the visibility the analysis view model holds and the visual an analysis view's output method returns, so that the foundation's types all load under Mono (Entity Framework reads them when it meets the domain's enums), for Mono runs only.
namespace System.Windows
{
    public class UIElement
    {
    }

    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }
}

namespace System.Windows.Media
{
    public abstract class Visual
    {
    }
}

namespace System.Windows.Media.Animation
{
    public abstract class Animatable
    {
    }

    public abstract class AnimationTimeline : Animatable
    {
    }
}

namespace System.Windows.Automation.Peers
{
    public class UIElementAutomationPeer
    {
    }
}
