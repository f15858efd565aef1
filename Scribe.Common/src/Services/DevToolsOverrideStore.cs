using System;
using System.IO;
using System.Text.Json;

namespace Scribe.Common.Services;

/// <summary>
/// Single source of truth for where the persisted dev-overrides file lives
/// and how it's read / written.
///
/// Centralizing the format means readers and writers can't drift. The
/// schema is owned by <see cref="DevOverrideFile"/>; this class is the
/// reader/writer pair.
/// </summary>
public static class DevToolsOverrideStore
{
    private const string Filename = "Persisted Overrides";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    public static string Path => System.IO.Path.Combine(
        SystemService.Instance.LocalApplicationDataPath,
        Filename);

    public static void Clear()
    {
        try
        {
            // Deleting a missing file is skipped; a failed delete is only logged, so the file may
            // still exist afterwards.
            if (File.Exists(Path)) File.Delete(Path);
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warning("Dev overrides - Failed to clear.", exception: ex);
        }
    }

    public static bool Exists()
    {
        return File.Exists(Path);
    }

    public static bool IsAutoLoadEnabled()
    {
        // A missing, empty or unreadable file reads as auto-load off.
        return TryLoad()?.IsAutoLoadEnabled ?? false;
    }

    public static void Save(IDevToolsOverrides overrides)
    {
        // Only the concrete type is written, because the file schema holds DevToolsOverrides and
        // not the interface.
        if (overrides is not DevToolsOverrides persistable)
        {
            LoggingService.Instance.Warning(
                "Dev overrides - Not saved: overrides are not the persistable type.");
            return;
        }

        // Preserve the existing auto-load flag so a save doesn't
        // accidentally disarm or arm it.
        var file = new DevOverrideFile
        {
            IsAutoLoadEnabled = IsAutoLoadEnabled(),
            Overrides = persistable,
        };

        Write(file);
    }

    public static void SetAutoLoad(bool enabled)
    {
        // A failed or absent load starts from defaults, so a previously saved file that cannot be
        // parsed is replaced and its overrides are lost.
        var file = TryLoad() ?? new DevOverrideFile();
        file.IsAutoLoadEnabled = enabled;
        Write(file);
    }

    /// <summary>
    /// Reads the persisted file. Returns null if the file doesn't
    /// exist, is empty, or fails to parse — callers treat that as
    /// "no overrides saved."
    /// </summary>
    public static DevOverrideFile TryLoad()
    {
        // Any failure, including a read error or malformed JSON, becomes null, so callers never
        // see an exception from loading.
        try
        {
            var path = Path;
            if (!File.Exists(path)) return null;

            var json = SystemService.Instance.ReadFile(path);
            if (string.IsNullOrEmpty(json)) return null;

            // Set the deserializing gate so property setters don't broadcast
            // change notifications while the file is hydrating.
            DevToolsOverrides.IsDeserializing = true;
            // The flag is static, so it stays set for any other code that runs during
            // deserialization; the finally clears it even when parsing throws.
            try
            {
                return JsonSerializer.Deserialize<DevOverrideFile>(json);
            }
            finally
            {
                DevToolsOverrides.IsDeserializing = false;
            }
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warning("Dev overrides - Failed to load.", exception: ex);
            return null;
        }
    }

    private static void Write(DevOverrideFile file)
    {
        var json = JsonSerializer.Serialize(file, JsonOptions);
        // Unlike TryLoad and Clear, this call is not wrapped, so any exception from it reaches the
        // caller of Save or SetAutoLoad.
        SystemService.Instance.SaveFile(Path, json, false);
        LoggingService.Instance.Debug("Dev overrides - Saved.");
    }
}

/// <summary>
/// On-disk schema for the persisted dev-overrides file. One source of
/// truth — all readers and writers go through this type.
/// </summary>
public class DevOverrideFile
{
    [System.Text.Json.Serialization.JsonPropertyName("is_auto_load_enabled")]
    public bool IsAutoLoadEnabled { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("overrides")]
    public DevToolsOverrides Overrides { get; set; }
}
