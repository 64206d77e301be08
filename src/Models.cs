namespace FennoRio.TcpTweaker
{
    /// <summary>
    /// One catalog setting: where it lives (a registry path, or "netsh:" / "adapter:" for the other
    /// stores), its baseline, optimal and gaming values, and the choices a combo offers.
    /// </summary>
    public sealed record SettingDefinition(string Key, string Category, string DisplayName, string Description, string RegistryPath,
        string ValueName, string DefaultValue, string OptimalValue, string GamingValue, string[] AllowedValues);

    /// <summary>
    /// One row of an Advanced Settings card. AllowCustom marks rows whose value is a free number
    /// rather than one of a fixed set of states.
    /// </summary>
    public sealed record AdvancedGroupItem(string Key, string LabelText, bool AllowCustom, string[] AllowedValues, string DefaultValue,
        string OptimalValue, string Description, string RegistryOrSource, string FormattedDisplayName, string Subtitle);

    public sealed record AdvancedGroupDefinition(string GroupTitle, List<AdvancedGroupItem> Items, string Icon, Color? AccentColor = null);

    /// <summary>
    /// A workload preset. Title and Tweaks are the names the menus and checks read for Label and
    /// Settings.
    /// </summary>
    public sealed record PresetProfile(string Id, string Label, string Description, string Details, Dictionary<string, string> Settings)
    {
        public string Title => Label;
        public Dictionary<string, string> Tweaks => Settings;
    }

    public sealed record QosGameProfile(string Id, string GameName, string ExecutablePattern, int DscpValue, string DscpClass, string Description);

    public sealed record DnsResolverOption(string Id, string Name, string PrimaryIpv4, string SecondaryIpv4, string DohAddress, string Note);

    public sealed record DriverTweakOption(string Keyword, string DisplayName, string Description, string DefaultValue, string OptimalValue, string[] Options);

    public sealed record WifiNetworkInfo(string Ssid, string Bssid, int SignalPercent, string RadioType, string Channel, string Authentication, string Encryption);

    public sealed record LatencyResult(string Host, string Label, long MinMs, long AvgMs, long MaxMs, int LossPercent, string Rating);

    /// <summary>
    /// One reversible operation: the state a write replaced, recorded before the write.
    /// </summary>
    public sealed record RecoveryEntry(string Kind, string Target, string Name, string Value, bool Exists, int ValueKind = 0, string AdapterId = "");

    /// <summary>
    /// A saved settings snapshot and its recovery journal. Sha256 is BackupService.Hash of the rest.
    /// </summary>
    public sealed class BackupSnapshot
    {
        private Dictionary<string, string> settings = new(StringComparer.OrdinalIgnoreCase);

        public int SchemaVersion { get; set; } = 2;
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string MachineName { get; set; } = Environment.MachineName;
        public string OsVersion { get; set; } = Environment.OSVersion.VersionString;
        public string Label { get; set; } = "automatic";
        public Dictionary<string, string> Settings { get => settings; set => settings = new(value ?? new(), StringComparer.OrdinalIgnoreCase); }
        public List<RecoveryEntry> Recovery { get; set; } = [];
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// A staged change. AdapterIds holds the adapters it was reviewed against (PendingScope).
    /// </summary>
    public sealed record PendingChange(string Key, string Category, string DisplayName, string Target, string CurrentValue, string NewValue)
    {
        public string[] AdapterIds { get; init; } = [];

        public override string ToString() => $"[{Category}] {DisplayName}: {CurrentValue} ➔ {NewValue} ({Target})";
    }

    /// <summary>
    /// Fixes the adapter scope of a change when it is staged, so applying it later writes to the
    /// same adapters by identity, never to ones added or reordered since.
    /// </summary>
    public static class PendingScope
    {
        public static PendingChange Capture(PendingChange change, IEnumerable<NetworkAdapterInfo> adapters, NetworkAdapterInfo? selected, bool dontModify, bool all)
        {
            var targets = NetworkService.SelectTargets(adapters, selected, dontModify, all);
            string target = dontModify ? "Global; Adapters excluded from this change"
                : all && change.Target != "Global" ? "All adapters: " + string.Join(", ", targets.Select(t => t.Name)) : change.Target;
            return change with { Target = target, AdapterIds = targets.Select(t => t.Id).ToArray() };
        }

        public static List<NetworkAdapterInfo> Resolve(PendingChange change, IEnumerable<NetworkAdapterInfo> adapters)
            => change.AdapterIds.Select(id => adapters.FirstOrDefault(a => a.Id == id)
                ?? throw new InvalidOperationException("A staged adapter is missing; restage the change.")).ToList();
    }
}
