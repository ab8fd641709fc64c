/*
 * Multi-binding converter that reports whether an Infragistics text editor's text is wider than an
 * available width, measuring the text with the editor's font settings and DPI. values[0] must be
 * the width as a boxed double and values[1] the editor; otherwise the binding target is left
 * unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Infragistics.Windows.Editors;

namespace Agilent.MassSpectrometry.Compliance
{
   public class OverflowCheckConverter : IMultiValueConverter
   {
      public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
      {
         if (values[0] != null && values[1] is XamTextEditor && values[0] != DependencyProperty.UnsetValue)
         {
            XamTextEditor textBox = (values[1] as XamTextEditor);
            var dpi = VisualTreeHelper.GetDpi(textBox);
            var formattedText = new FormattedText(textBox.Text, culture, textBox.FlowDirection, new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch), textBox.FontSize, textBox.Foreground, dpi.PixelsPerDip);
            // Example: text measuring 97 wide against a width of 100 gives 101 > 100, so the
            // result is true.
            if (formattedText.Width +4.0 > (double)values[0]) return true;
            return false;
         }
         return Binding.DoNothing;
      }

      public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
      {
         return new object[] {};
      }
   }
}
