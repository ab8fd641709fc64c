// Stand-in for Telerik's XAML namespace mapping: the presentation URI names the controls declared here.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
