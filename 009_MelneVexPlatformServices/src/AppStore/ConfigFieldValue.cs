using System.Globalization;
using System.Text.Json;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Helpers for reading <see cref="ConfigField.DefaultValue"/> as the primitive it
/// represents in the declared field type. <see cref="ConfigField.DefaultValue"/>
/// is typed as <c>object?</c> because the contract JSON can carry a string, a
/// boolean, a number, or an array — but callers need a ready-to-render string.
/// These helpers centralize the conversion so defaults are read the same way.
/// </summary>
public static class ConfigFieldValue
{
    /// <summary>
    /// Convert the raw JSON <c>defaultValue</c> into a displayable string.
    /// Handles both binder-decoded primitives (string/bool/number) and
    /// <see cref="JsonElement"/> instances (which System.Text.Json produces
    /// for object-typed properties).
    /// </summary>
    public static string AsString(object? value) => value switch
    {
        null => "",
        string s => s,
        bool b => b ? "true" : "false",
        JsonElement je => je.ValueKind switch
        {
            JsonValueKind.String => je.GetString() ?? "",
            JsonValueKind.Null => "",
            JsonValueKind.Undefined => "",
            _ => je.GetRawText()
        },
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    /// <summary>
    /// True when the value resolves to an empty or whitespace-only string.
    /// Defaults of type bool/number are considered non-blank (e.g. a numeric
    /// default of 0 is still a meaningful default).
    /// </summary>
    public static bool IsBlank(object? value) => value switch
    {
        null => true,
        string s => string.IsNullOrWhiteSpace(s),
        JsonElement je => je.ValueKind == JsonValueKind.String &&
                          string.IsNullOrWhiteSpace(je.GetString()),
        _ => false
    };
}
