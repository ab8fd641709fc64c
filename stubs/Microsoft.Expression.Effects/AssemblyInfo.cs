// Stand-in for Microsoft.Expression.Effects: maps its XAML namespace to the stand-in effects.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/effects", "Microsoft.Expression.Media.Effects")]
