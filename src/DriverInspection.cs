using Microsoft.Win32;

namespace FennoRio.TcpTweaker;

/// <summary>
/// Reads the catalog's driver keywords from a network driver instance key: the current value and
/// the choices the driver advertises, either as Ndi\Params\&lt;keyword&gt;\enum values or, for
/// numeric rows, the catalog options inside the advertised min/max/step range. A keyword the
/// driver does not expose is left out.
/// </summary>
public static class DriverInspection
{
    public static Dictionary<string, DriverPropertyState> Read(string driverSubKey)
    {
        var states = new Dictionary<string, DriverPropertyState>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(driverSubKey)) return states;
        using var driver = Registry.LocalMachine.OpenSubKey(driverSubKey);
        if (driver is null) return states;
        foreach (var tweak in Catalog.DriverTweaks)
        {
            if (driver.GetValue(tweak.Keyword) is not { } current) continue;
            using var param = driver.OpenSubKey($@"Ndi\Params\{tweak.Keyword}");
            using var enumKey = param?.OpenSubKey("enum");
            List<DriverChoice> choices;
            if (enumKey is not null)
            {
                choices = enumKey.GetValueNames().Select(v => new DriverChoice(v, enumKey.GetValue(v)?.ToString() ?? v)).ToList();
            }
            else if (int.TryParse(param?.GetValue("min")?.ToString(), out int min) && int.TryParse(param?.GetValue("max")?.ToString(), out int max))
            {
                int step = int.TryParse(param?.GetValue("step")?.ToString(), out int s) && s > 0 ? s : 1;
                choices = tweak.Options.Select(o => o.Split(' ')[0])
                    .Where(o => int.TryParse(o, out int n) && n >= min && n <= max && (n - min) % step == 0)
                    .Select(o => new DriverChoice(o, "supported")).ToList();
            }
            else choices = [];
            states[tweak.Keyword] = new DriverPropertyState(current.ToString() ?? "", choices);
        }
        return states;
    }
}
