namespace RemoteViewer.Client.Services.WebRtc;

using System.Text.Json;

/// <summary>
/// The session's entitlement, as signed into the session payload:
/// { "full": bool, "maxSessionSecs": int, "policy": { blackout, lockOnEnd }, "features": { name: bool } }.
///
/// A full entitlement allows every feature; otherwise "view" is always allowed and
/// every other feature is checked against the signed feature map. Absent keys parse
/// to the conservative guest default (everything unlisted is denied).
/// </summary>
public sealed class Entitlement
{
    /// <summary>Always-on features - "view" is granted to every entitlement.</summary>
    private static readonly HashSet<string> AlwaysAllowed =
        new(StringComparer.OrdinalIgnoreCase) { "view" };

    /// <summary>
    /// A default JsonElement has ValueKind Undefined, which Allows and ToString treat as an empty
    /// feature map.
    /// </summary>
    private JsonElement _features; // default (undefined) = no guest features granted
    public bool Full { get; private init; }
    public int MaxSessionSecs { get; private init; }
    public bool Blackout { get; private init; }

    /// <summary>The policy's lockOnEnd flag.</summary>
    public bool LockOnEnd { get; private init; }

    /// <summary>Parses the entitlement JSON signed into the session payload.
    /// Bad or absent JSON parses to the conservative guest default.</summary>
    public static Entitlement Parse(string json)
    {
        try
        {
            // Clone detaches the root from the JsonDocument, so _features stays readable after the
            // document is left for collection.
            var e = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json)
                .RootElement.Clone();
            // A non-object policy is replaced by a default element, so Flag reports false for both
            // policy flags.
            var policy = e.TryGetProperty("policy", out var p) && p.ValueKind == JsonValueKind.Object
                ? p : default(JsonElement);

            var ent = new Entitlement
            {
                Full = e.TryGetProperty("full", out var f) && f.ValueKind == JsonValueKind.True,
                MaxSessionSecs = e.TryGetProperty("maxSessionSecs", out var m) && m.TryGetInt32(out var n) ? n : 0,
                Blackout = Flag(policy, "blackout"),
                LockOnEnd = Flag(policy, "lockOnEnd"),
            };
            if (e.TryGetProperty("features", out var fe) && fe.ValueKind == JsonValueKind.Object)
            {
                ent._features = fe;
            }

            return ent;
        }
        catch
        {
            // Malformed JSON lands here: Full is false, the cap is 0 and no feature map is set, so
            // only "view" is allowed.
            return new Entitlement(); // conservative guest default
        }
    }

    /// <summary>Whether the remote end may use a feature: full sessions allow everything;
    /// always-on features (view) are allowed for every entitlement; guest sessions allow
    /// what's signed in the feature map.</summary>
    public bool Allows(string feature)
    {
        if (Full)
        {
            return true;
        }

        if (AlwaysAllowed.Contains(feature))
        {
            return true;
        }

        // Only a literal true grants a feature; "yes", 1 or a missing key all deny. Lookup here is
        // case-sensitive, unlike the always-allowed set.
        return _features.ValueKind == JsonValueKind.Object &&
            _features.TryGetProperty(feature, out var v) && v.ValueKind == JsonValueKind.True;
    }

    private static bool Flag(JsonElement policy, string name) =>
        policy.ValueKind == JsonValueKind.Object &&
        policy.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>One-line summary of the entitlement.</summary>
    public override string ToString()
    {
        var modifiers = (Blackout ? " +blackout" : "") + (LockOnEnd ? " +lockOnEnd" : "");
        return Full
            ? $"full{modifiers}"
            : $"guest(cap={MaxSessionSecs}s,features={(_features.ValueKind == JsonValueKind.Object ? _features.GetRawText() : "{}")}){modifiers}";
    }
}
