// Stand-in for MahApps.Metro, which no package registry serves: the XAML namespace that the windows
// use for its controls.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
