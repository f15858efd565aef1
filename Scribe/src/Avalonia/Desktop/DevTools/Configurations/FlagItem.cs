/*
 * Holds one override value behind a getter/setter delegate pair so a view can bind to it as a
 * bool, as an int edited as text, or as an enum choice. A static factory picks the kind and the
 * matching private constructor, which reads the starting value once without calling the setter.
 * User edits pass through the property setters into the setter delegate. Refresh pulls the current
 * value back from the getter while _isRefreshing is set, so the re-read value is not applied again
 * as an override.
 */
using ReactiveUI;

namespace Scribe.Avalonia.Desktop.DevTools.Configurations;

/// <summary>
/// Single-line flag row: a bool toggle, an int field, or an enum selector. Writing a value applies
/// the override through the supplied setter; refreshing re-reads the effective value via the
/// getter without re-firing the setter. A description renders as tooltip text under the row.
/// </summary>
public class FlagItem : ReactiveObject
{
    private bool _boolValue;
    private string _intText;
    private object _enumValue;
    /// <summary>
    /// True only while Refresh runs; during that time the setters still store and notify but skip
    /// the change callbacks.
    /// </summary>
    private bool _isRefreshing;
    /// <summary>
    /// Only the pair that matches Kind is assigned and the other delegates stay null, which is why
    /// the callbacks are invoked with ?. and never checked against Kind.
    /// </summary>
    private readonly Func<bool>  _getBool;
    private readonly Func<long> _getInt;
    private readonly Func<object> _getEnum;
    private readonly Action<bool> _onBoolChanged;
    private readonly Action<long> _onIntChanged;
    private readonly Action<object> _onEnumChanged;

    public bool BoolValue
    {
        get => _boolValue;
        set
        {
            // Returning before the raise keeps a write of the same value from reaching
            // _onBoolChanged.
            if (_boolValue == value)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _boolValue, value);

            if (!_isRefreshing)
            {
                _onBoolChanged?.Invoke(value);
            }
        }
    }

    /// <summary>Optional help text shown as a tooltip under the row.</summary>
    public string Description { get; private set; }

    public object EnumValue
    {
        get => _enumValue;
        set
        {
            // Equals is used rather than == because the values are boxed: two boxes of the same
            // enum member are different references but compare equal here.
            if (Equals(_enumValue, value))
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _enumValue, value);

            if (!_isRefreshing)
            {
                _onEnumChanged?.Invoke(value);
            }
        }
    }

    /// <summary>
    /// Set only by the enum constructor; it is null for the bool and int kinds.
    /// </summary>
    public IReadOnlyList<object> EnumValues { get; }

    public bool HasDescription => !string.IsNullOrEmpty(Description);

    public bool IsBoolKind => Kind == FlagKind.Bool;

    public bool IsEnumKind => Kind == FlagKind.Enum;

    public bool IsIntKind => Kind == FlagKind.Int;

    public string IntText
    {
        get => _intText;
        set
        {
            // There is no equality guard here, so every write raises the change and, if the text
            // parses, calls the callback again.
            this.RaiseAndSetIfChanged(ref _intText, value);

            // Text that does not parse as a long, such as "", "abc" or "1.5", stays in the field
            // for display but is never applied.
            if (!_isRefreshing && long.TryParse(value, out var parsed))
            {
                _onIntChanged?.Invoke(parsed);
            }
        }
    }

    public FlagKind Kind { get; }

    public string Name { get; }

    private FlagItem(
        string name,
        Func<bool> getValue,
        Action<bool> onChange)
    {
        Name = name;
        Kind = FlagKind.Bool;
        _getBool = getValue;
        // The field is assigned directly rather than through the setter, so building an item never
        // calls onChange.
        _boolValue = getValue();
        _onBoolChanged = onChange;
    }

    private FlagItem(
        string name,
        Func<long> getValue,
        Action<long> onChange)
    {
        Name = name;
        Kind = FlagKind.Int;
        _getInt = getValue;
        _intText = getValue().ToString();
        _onIntChanged = onChange;
    }

    private FlagItem(
        string name,
        Func<object> getValue,
        Action<object> onChange,
        IReadOnlyList<object> values)
    {
        Name = name;
        Kind = FlagKind.Enum;
        _getEnum = getValue;
        _enumValue = getValue();
        _onEnumChanged = onChange;
        EnumValues = values;
    }

    /// <summary>
    /// Writes the backing fields and passes the property name explicitly, so the change is
    /// announced under BoolValue, IntText or EnumValue without going through the setters.
    /// </summary>
    public void Refresh()
    {
        // Keeps the callbacks off if a bound control writes the value back while this notification
        // is being raised.
        _isRefreshing = true;
        switch (Kind)
        {
            case FlagKind.Bool:
                this.RaiseAndSetIfChanged(ref _boolValue, _getBool(), nameof(BoolValue));
                break;
            case FlagKind.Int:
                this.RaiseAndSetIfChanged(ref _intText, _getInt().ToString(), nameof(IntText));
                break;
            case FlagKind.Enum:
                this.RaiseAndSetIfChanged(ref _enumValue, _getEnum(), nameof(EnumValue));
                break;
        }
        _isRefreshing = false;
    }

    /// <summary>
    /// Description is set by the object initializer after the constructor, so it stays null when
    /// omitted and HasDescription is false.
    /// </summary>
    public static FlagItem Bool(string name, Func<bool> getValue, Action<bool> onChange, string description = null)
        => new(name, getValue, onChange){ Description = description };

    /// <summary>
    /// The getter's result is boxed to object and the callback unboxes it with a cast, so EnumValue
    /// must hold a TEnum, as every entry of EnumValues does.
    /// </summary>
    public static FlagItem Enum<TEnum>(string name, Func<TEnum> getValue, Action<TEnum> onChange, string description = null)
        where TEnum : struct, Enum
        => new(name, () => getValue(), value => onChange((TEnum)value), System.Enum.GetValues(typeof(TEnum)).Cast<object>().ToList()){ Description = description };

    public static FlagItem Int(string name, Func<int> getValue, Action<int> onChange, string description = null)
        => new(name, () => getValue(), value =>
           {
               // Int items reuse the long path. Text such as "3000000000" parses as a long but
               // exceeds int.MaxValue, so it is dropped, and the text box keeps showing it until
               // Refresh.
               if (value < int.MinValue || value > int.MaxValue)
               {
                   return;
               }
               onChange((int)value);
           }){ Description = description };

    public static FlagItem Long(string name, Func<long> getValue, Action<long> onChange, string description = null)
        => new(name, getValue, onChange){ Description = description };

    public enum FlagKind
    {
        Bool,
        Int,
        Enum
    }
}
