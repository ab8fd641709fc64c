/*
 * Hides the Viewbox's child when the Viewbox shrinks below a minimum size and shows it again once
 * it grows, re-checking on every SizeChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace MIRONO.Presentation.Controls.Behaviors
{
    public class ViewBoxDynamicFontSizeBehavior : Behavior<Viewbox>
    {
        protected override void OnAttached()
        {
            AssociatedObject.SizeChanged += AssocSizeChanged;
            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            AssociatedObject.SizeChanged -= AssocSizeChanged;
            base.OnDetaching();
        }

        private void AssocSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var text = AssociatedObject;
            var height = text.ActualHeight;
            var width = text.ActualWidth;
            var content = text.Parent as FrameworkElement;

            // Hidden rather than Collapsed keeps the child's layout slot while it is not drawn.
            if (width < 20 || height < 12)
            {
                text.Child.Visibility = Visibility.Hidden;
                return;
            }
            else text.Child.Visibility = Visibility.Visible;
        }
    }
}
