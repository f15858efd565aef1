using Scribe.Common.Services;

namespace Scribe.Common.Windows.Services;

/// <summary>
/// Takes the app offline for Dev Tools with an outbound Windows Firewall rule for its own
/// executable, added and removed through the firewall's COM policy object. Changing the firewall
/// needs administrator rights; without them the block is not applied.
/// </summary>
public class WindowsDevToolsService : IDevToolsService
{
    private const int ActionBlock = 0; // NET_FW_ACTION_BLOCK
    private const int AllProfiles = 0x7FFFFFFF; // NET_FW_PROFILE2_ALL
    private const int DirectionOut = 2; // NET_FW_RULE_DIR_OUT
    private const string RuleName = "Scribe Dev Tools network block";

    public bool ApplyNetworkBlock(bool block)
    {
        try
        {
            dynamic policy = CreateComObject("HNetCfg.FwPolicy2");
            dynamic rules = policy.Rules;

            if (HasRule(rules) == block)
            {
                return false;
            }

            if (block)
            {
                dynamic rule = CreateComObject("HNetCfg.FWRule");
                rule.Name = RuleName;
                rule.ApplicationName = SystemService.Instance.ApplicationExecutablePath;
                rule.Direction = DirectionOut;
                rule.Action = ActionBlock;
                rule.Profiles = AllProfiles;
                rule.Enabled = true;
                rules.Add(rule);
            }
            else
            {
                rules.Remove(RuleName);
            }

            LoggingService.Instance.Information($"Dev Tools network block {(block ? "applied" : "removed")}.");

            return true;
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning($"Could not {(block ? "apply" : "remove")} the Dev Tools network block.", exception);

            return false;
        }
    }

    private static object CreateComObject(string progID) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(progID) ?? throw new PlatformNotSupportedException($"{progID} is not registered on this system."))!;

    private static bool HasRule(dynamic rules)
    {
        try
        {
            // Item throws when no rule has the name.
            return rules.Item(RuleName) != null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
