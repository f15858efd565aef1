using Avalonia.Metadata;

// The XML namespaces the views name for the app's own controls, behaviors and markup extensions;
// Interaction also stands in Avalonia's own namespace, as the behaviors library puts it there.
[assembly: XmlnsDefinition("https://github.com/avaloniaui", "Scribe.Avalonia.Desktop.Behaviors")]
[assembly: XmlnsDefinition("https://scribe.torrerex.us/ui/controls", "Scribe.Avalonia.Desktop.Controls")]
[assembly: XmlnsDefinition("https://scribe.torrerex.us/ui/desktop", "Scribe.Avalonia.Desktop.MarkupExtensions")]
[assembly: XmlnsDefinition("https://scribe.torrerex.us/ui/web", "Scribe.Avalonia.Desktop.Behaviors")]
