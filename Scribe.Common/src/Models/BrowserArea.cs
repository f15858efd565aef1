/*
 * Where in a browser something lies, with Unknown as the default zero.
 */
namespace Scribe.Common.Models;

public enum BrowserArea
{
    Unknown = 0, Page = 1, Browser = 2
}
