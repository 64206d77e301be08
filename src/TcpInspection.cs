/*
 * Reads the current TCP global settings from two sources: the text of netsh interface tcp dump and
 * a compressed JSON object from a Get-NetTCPSetting query for the Internet setting. Parse merges
 * them into one dictionary from lower-case parameter name to value. If either command throws
 * InvalidOperationException, its input stays at an empty default, and any value that cannot be
 * found reads "Unavailable". ChoiceToken is a separate helper that reduces display strings to
 * comparable tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FennoRio.TcpTweaker;

public static class TcpInspection
{
    /// <summary>
    /// Maps displayed TCP parameter names onto the keys reported by Read.
    /// </summary>
    public static readonly Dictionary<string, string> Keys = new()
    {
        ["AutoTuningLevel"] = "autotuninglevel",
        ["ReceiveSideScaling"] = "rss",
        ["ReceiveSegmentCoalescing"] = "rsc",
        ["EcnCapability"] = "ecncapability",
        ["Timestamps"] = "timestamps",
        ["InitialRto"] = "initialrto",
        ["MaxSynRetransmissions"] = "maxsynretransmissions",
        ["NonSackRttResiliency"] = "nonsackrttresiliency",
        ["CongestionProvider"] = "congestionprovider",
        ["MinRto"] = "minrto",
        ["ScalingHeuristics"] = "heuristics",
        ["HyStart"] = "hystart",
        ["RACK"] = "rack"
    };

    /// <summary>
    /// Each source is read in its own try block, so one failing command does not discard the other.
    /// </summary>
    public static Dictionary<string, string> Read()
    {
        string dump = "";
        string json = "{}";
        try
        {
            dump = NetworkService.RunCommand("netsh", "interface tcp dump");
        }
        catch (InvalidOperationException)
        {
        }
        try
        {
            json = CommandRunner.PowerShell(
                "Get-NetTCPSetting -SettingName Internet | Select-Object @{n='congestionprovider';e={$_.CongestionProvider.ToString()}},@{n='minrto';e={$_.MinRtoMs.ToString()}},@{n='heuristics';e={$_.ScalingHeuristics.ToString()}},@{n='hystart';e={$_.HyStart.ToString()}},@{n='rack';e={$_.Rack.ToString()}} | ConvertTo-Json -Compress",
                30000);
        }
        catch (InvalidOperationException)
        {
        }
        return Parse(dump, json);
    }

    internal static Dictionary<string, string> Parse(string dump, string template)
    {
        // Every name in RecoveryService.TcpParameters starts as "Unavailable", and only those
        // names can be filled from the dump. Lookups use lower-cased keys with the default
        // comparer, so only lower-case entries can ever match.
        var settings = RecoveryService.TcpParameters.ToDictionary(p => p, _ => "Unavailable");
        // Only lines containing "set global" as words are scanned, and a later pair overwrites an
        // earlier one. Example: "set global rss=enabled autotuninglevel=normal" gives rss=enabled
        // and autotuninglevel=normal.
        foreach (var line in dump.Split('\n').Where(l => Regex.IsMatch(l, @"\bset\s+global\b", RegexOptions.IgnoreCase)))
        {
            foreach (Match pair in Regex.Matches(line, @"\b([a-z]+)\s*=\s*([a-zA-Z0-9]+)", RegexOptions.IgnoreCase))
            {
                if (settings.ContainsKey(pair.Groups[1].Value.ToLowerInvariant()))
                {
                    settings[pair.Groups[1].Value.ToLowerInvariant()] = pair.Groups[2].Value.ToLowerInvariant();
                }
            }
        }
        // Blank output parses as an empty object. Malformed non-blank text makes
        // JsonDocument.Parse throw, and that exception leaves Parse.
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(template) ? "{}" : template);
        // These five names are reset first, overriding any value the dump gave for them, so they
        // come only from the JSON.
        foreach (var name in new[] { "congestionprovider", "minrto", "heuristics", "hystart", "rack" })
        {
            settings[name] = "Unavailable";
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(name, out var value))
            {
                // A value is kept only if its lower-cased text is letters and digits. Example:
                // "CUBIC" gives "cubic" and "300" stays "300", while text with spaces or
                // punctuation stays "Unavailable".
                var raw = value.ToString().ToLowerInvariant();
                if (Regex.IsMatch(raw, @"^[a-z0-9]+$"))
                {
                    settings[name] = raw;
                }
            }
        }
        return settings;
    }

    /// <summary>
    /// Normalises a displayed TCP parameter value down to a comparable token:
    /// plain integers stay as they are, a trailing ": n" or a leading "n (" yields
    /// the number n, and anything else is trimmed and lower-cased.
    /// </summary>
    internal static string ChoiceToken(string value)
    {
        // A whole-string integer such as "-1" is returned unchanged; surrounding spaces fail this
        // test and fall through.
        if (Regex.IsMatch(value, @"^-?\d+$"))
        {
            return value;
        }
        // A trailing "name: 3" yields the number after the colon.
        var colonToken = Regex.Match(value, @":\s*(-?\d+)\s*$");
        if (colonToken.Success)
        {
            return colonToken.Groups[1].Value;
        }
        // "600 (ms)" → "600"; bare "Fast" → "fast".
        var trailing = Regex.Match(value, @"^(-?\d+)\s*\(");
        return trailing.Success ? trailing.Groups[1].Value : value.Trim().ToLowerInvariant();
    }
}
