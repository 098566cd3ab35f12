using System.Text.RegularExpressions;
namespace EVRALIX.Core;

public static class NodeLabel
{
    /// <summary>
    /// "cn" for a mainland China node, known by a host under .cn or a name that says China;
    /// "" otherwise.
    /// </summary>
    public static string Region(string host, string name) =>
        host.TrimEnd('.').EndsWith(".cn", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("中国") || name.Contains("大陆") || name.Contains("🇨🇳") ||
        // CN and China count only as whole words, so "CNAME" or "Chinatown" do not match.
        Regex.IsMatch(name, @"\b(CN|China)\b", RegexOptions.IgnoreCase) ? "cn" : "";
}
