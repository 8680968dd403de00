namespace DallaRen.Installer;

/// How a build identity is named to the person running it. Which reads whose
/// resource is left to the caller.
public static class BuildIdentityPresentation {
    /// The name a release sets for a channel, from the resource whose key
    /// <paramref name="text"/> resolves. A name that is not a release's, so
    /// also <c>""</c> and <c>null</c>, names nothing: a build of unknown
    /// provenance is not recited as one of ours.
    public static string ChannelName(Func<string, string> text, string? channel) =>
        channel switch {
            "stable" => text("installerChannelStableName"),
            "beta" => text("installerChannelBeta"),
            _ => "",
        };

    /// The stamped version and its channel as one line for the about page of
    /// the client (<c>DallaRen {version} · {channel}</c>).
    public static string ProductLine(Func<string, string> text, string productVersion, string channel) {
        var parts = new List<string>();
        // An empty version drops its part rather than leaving "DallaRen " on its own.
        if (productVersion.Length > 0) { parts.Add("DallaRen " + productVersion); }
        var channelName = ChannelName(text, channel);
        // A channel outside stable and beta, or a resource that resolves to "", adds nothing. For
        // example, "3.4.5" on beta gives "DallaRen 3.4.5 · " followed by the beta name, and with
        // neither the line is "".
        if (channelName is { Length: > 0 }) { parts.Add(channelName); }
        // Join puts the separator only between parts, so a lone part carries none.
        return string.Join(" · ", parts);
    }

    /// The composite build as rows of the About dialog. Empty when there is
    /// nothing to state, so the dialog keeps its old shape for an unstamped
    /// build instead of printing a bare label.
    public static IReadOnlyList<(string Name, string Value)> AboutFacts(Func<string, string> text, BuildIdentity identity) {
        var facts = new List<(string, string)>();
        if (identity.HasProduct) { facts.Add((text("installerCompositeProduct"), identity.ProductVersion)); }
        if (identity.HasChannel) {
            var channel = ChannelName(text, identity.Channel);
            // A channel that is set but is not a release's name gives no row, not a row with an
            // empty value.
            if (channel is { Length: > 0 }) { facts.Add((text("installerUpdateChannel"), channel)); }
        }
        return facts;
    }
}
