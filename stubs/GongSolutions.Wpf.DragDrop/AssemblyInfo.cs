// Stand-in for the gong-wpf-dragdrop package (not served by any registry here): the XAML namespace it answers to.
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]
