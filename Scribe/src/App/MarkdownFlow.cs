using System.Windows.Documents;
using Markdig;
using Markdig.Wpf;

namespace Scribe.App;

/// <summary>
/// The summary view's renderer: the model's Markdown notes (headings, bullets, <c>- [ ]</c> tasks,
/// emphasis) as a FlowDocument, through Markdig.Wpf.
/// </summary>
public static class MarkdownFlow
{
    static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseSupportedExtensions().Build();

    public static FlowDocument Render(string markdown) => Markdig.Wpf.Markdown.ToFlowDocument(markdown, Pipeline);
}
