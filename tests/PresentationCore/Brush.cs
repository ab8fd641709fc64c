// Test helper: System.Windows.Media.Brush, the type of a field the group view models hold, for Mono runs only.
using System.Windows.Media.Animation;

namespace System.Windows.Media
{
    public abstract class Brush : Animatable
    {
    }
}
