using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace App.Services.Embedded;

/// <summary>
/// Builds the one-line JavaScript expression that invokes a bridge call on the
/// <c>fpHost</c> object the editor page defines.
///
/// <para>Nothing handed to the WebView is string-concatenated out of unchecked caller
/// data. A call name is checked against a frozen shape and a closed set of names;
/// <see cref="JsonSerializer"/> renders the args text as a JSON string literal. The
/// whole expression is wrapped in an immediately-invoked function that catches and
/// reports its own exceptions and always returns a string envelope.</para>
/// </summary>
public static partial class ScriptCallBuilder
{
    /// <summary>
    /// The longest script this builder is meant to hand over.
    /// </summary>
    public const int MaxScriptChars = 8_000_000;

    /// <summary>
    /// A letter, then up to 63 letters or digits, so 1 to 64 ASCII characters. \z is used rather
    /// than $ because $ would also accept a name ending in a newline.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9]{0,63}\z")]
    private static partial Regex NameShape();

    public static bool IsValidName(string? name)
        => name is not null && NameShape().IsMatch(name);

    /// <summary>
    /// Builds the expression for one call.
    /// </summary>
    /// <param name="name">
    /// The call name — validated against
    /// <see cref="IsValidName"/> <i>and</i> against
    /// <paramref name="allowedNames"/>, so only a name from the closed set of
    /// calls can ever become part of script text.
    /// </param>
    /// <param name="argsJson">The args object as JSON text. A null value is sent as <c>"{}"</c>;
    /// the text goes through a <see cref="JsonSerializer"/> string literal, which escapes every
    /// control character — so no input can end the statement early.</param>
    /// <param name="allowedNames">The names the caller accepts.</param>
    /// <exception cref="ArgumentException"><paramref name="name"/> is not a call of the bridge.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="allowedNames"/> is null.</exception>
    public static string Build(string name, string? argsJson, IReadOnlySet<string> allowedNames)
    {
        ArgumentNullException.ThrowIfNull(allowedNames);
        if (!IsValidName(name))
            throw new ArgumentException($"'{name}' is not a valid call name.", nameof(name));
        // The name is spliced raw into a double-quoted script string, so the shape check must pass
        // first: it rules out quotes, backslashes and line breaks. The set check then limits the
        // name to the calls the caller knows.
        if (!allowedNames.Contains(name))
            throw new ArgumentException($"'{name}' is not in the closed set of calls.", nameof(name));

        // The args text is serialized as a JSON string, so the page receives text, not an object.
        // For example, {"a":1} becomes "{\"a\":1}".
        var argument = JsonSerializer.Serialize(argsJson ?? "{}");
        var expression =
            "(function(){try{" +
            "var h=window.fpHost;" +
            "if(!h||typeof h.call!=='function')return '{\"ok\":false,\"code\":\"not-loaded\",\"error\":\"the editor page is not loaded yet\"}';" +
            "var r=h.call(\"" + name + "\"," + argument + ");" +
            "return typeof r==='string'?r:'{\"ok\":false,\"code\":\"bad-return\",\"error\":\"the editor page returned a non-string\"}';" +
            "}catch(e){return JSON.stringify({ok:false,code:'exception',error:String((e&&e.message)||e)});}})()";

        return expression;
    }
}
