/*
 * Result of looking for the enterprise settings file: missing, present but invalid, or read.
 */
namespace Scribe.Common.Models
{
    public enum EnterpriseSettingsFileStatus
    {
        Missing,
        Invalid,
        Read
    }
}
