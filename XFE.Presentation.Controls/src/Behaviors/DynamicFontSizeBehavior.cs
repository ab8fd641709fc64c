/*
 * Sizes a TextBlock's font to its cell in an ItemsControl laid out as a fixed grid. On every
 * layout pass the handler finds the nearest ItemsControl ancestor, infers rows and columns from
 * the item count, and derives one cell's size. From that cell it either hides the text or sets a
 * font size capped at 17.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Media;

namespace MIRONO.Presentation.Controls.Behaviors
{
    public class DynamicFontSizeBehavior : Behavior<TextBlock>
    {

        protected override void OnAttached()
        {
            TextBlock assocObject = AssociatedObject;
            assocObject.LayoutUpdated += AssocLayoutUpdated;
            // Single-line text with an ellipsis keeps a long label inside its cell instead of
            // wrapping past the computed size.
            assocObject.TextWrapping = TextWrapping.NoWrap;
            assocObject.TextTrimming = TextTrimming.CharacterEllipsis;

            base.OnAttached();
        }


        protected override void OnDetaching()
        {
            AssociatedObject.LayoutUpdated -= AssocLayoutUpdated;
            base.OnDetaching();
        }

        void AssocLayoutUpdated(object sender, EventArgs e)
        {
            TextBlock text = AssociatedObject;
            ItemsControl itemsControl = FindParent<ItemsControl>(text.Parent as FrameworkElement);
            if (itemsControl == null)
                return;

            int nrOfRows; 
            int nrOfColumns;
            // Only 8, 24 and 96 items map to a grid (8x1, 4x6, 8x12); any other count leaves font
            // and visibility untouched.
            if (itemsControl.Items.Count == 8)
            {
             nrOfRows = 8;
             nrOfColumns = 1; 
            } 
            else if (itemsControl.Items.Count == 24)
            {
                nrOfRows = 4;
                nrOfColumns = 6; 
            }
            else if (itemsControl.Items.Count == 96)
            {
                nrOfRows = 8;
                nrOfColumns = 12;
            }
            else return;

            double itemHeight = itemsControl.ActualHeight / nrOfRows;
            double itemWidth = itemsControl.ActualWidth / nrOfColumns;
            // If width or height is too small, hide the text to preserve space
            if (itemWidth < 30 || itemHeight < 20)
            {
                text.Visibility = Visibility.Hidden;
                return;
            }
            // Adjust FontSize based on proportion of width and Height
            double fontSizeByWidth;
            // Example: 24 items in 600x200 give 100x50 cells; 100/1.5 ≈ 66.7 exceeds 50, so 50/3+2
            // ≈ 18.7, capped to 17. With 96 items in 600x400 the cells are 50x50, and 50/4 gives
            // 12.5.
            if (itemWidth / 1.5 > itemHeight)
            {
                fontSizeByWidth = itemHeight / 3.0 + 2.0;
            }
            else
            {
                fontSizeByWidth = itemWidth / 4.0;
            }
            text.FontSize = fontSizeByWidth > 17 ? 17 : fontSizeByWidth; // Max 17 pixels high
            text.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns the nearest visual ancestor of type T, without testing child itself; null when
        /// child is null or the root is reached.
        /// </summary>
        public static T FindParent<T>(DependencyObject child)
            where T : DependencyObject
        {
            if (child == null) return null;

            DependencyObject parent = VisualTreeHelper.GetParent(child);

            if (parent == null) return null;

            T parentElement = parent as T;
            if (parentElement != null)
            {
                return parentElement;
            }
            else
            {
                return FindParent<T>(parent);
            }
        }

    }
}
