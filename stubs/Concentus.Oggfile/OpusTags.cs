// Stand-in for Concentus.Oggfile's OpusTags (the package is not served here): the comment
// header written into an Ogg/Opus file (RFC 7845 section 5.2).
namespace Concentus.Oggfile;

/// <summary>The comment header of an Ogg/Opus file: the vendor string and no user comments.</summary>
public sealed class OpusTags
{
}
