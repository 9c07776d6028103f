/*
 * The console's UI strings: every key that the code of part 011 looks up (Loc["Key"],
 * this.Loc["Key"], L["Key"], Localizer["Key"], _localizer["Key"], Loc.Format("Key", ...),
 * string.Format(Loc["Key"], ...), and the key literals that a page hands to a helper doing the
 * lookup) is read from the source and resolved through the program's own
 * IStringLocalizer<SharedResource>. A key without a text, or a text whose {0}, {1} ... don't
 * match the arguments that the code passes, fails the test.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace BradeTro.Web.Tests;

public sealed class SharedResourceTests : IClassFixture<ConsoleFactory>
{
    private readonly ConsoleFactory _factory;

    public SharedResourceTests(ConsoleFactory factory) => _factory = factory;

    /// <summary>A lookup of a literal key; "wrap" is set when string.Format takes the looked-up text.</summary>
    private static readonly Regex Lookup = new(
        @"(?<wrap>[Ss]tring\.Format\(\s*)?(?<![\w.])(?:this\.)?(?:Loc|L|Localizer|_localizer|localizer)\s*(?:\[|\.Format\()\s*""(?<key>[^""]+)""");

    /// <summary>Keys that reach the lookup through a helper's parameter, a list or a condition.</summary>
    private static readonly Regex[] Indirect =
    [
        new(@"LocalizedContent\(""(?<key>\w+)""\)"),
        new(@"OptionCard\(""\w+"", ""(?<key>\w+)"", ""(?<key>\w+)"""),
        new(@"RenderCredentialRow\(\w+, \d+, ""(?<key>\w+)"""),
        new(@"RenderRestoreOption\(\w+, ""\w+"", \w+, ""(?<key>\w+)"", ""(?<key>\w+)""\)"),
        new(@"(?:Loc|Localizer)\[[^\]""]*\?\s*""(?<key>\w+)""\s*:\s*""(?<key>\w+)""\s*\]"),
        new(@"(?:foreach \(var key in new\[\] \{|string\[\] columns = \[)(?:\s*""(?<key>\w+)"",?)+(?=[\s\S]{0,600}?(?:Loc|Localizer)\[(?:key|column)\])"),
    ];

    [Fact]
    public void Every_key_the_console_looks_up_has_a_text_with_one_placeholder_per_argument()
    {
        var localizer = _factory.Services.GetRequiredService<IStringLocalizer<SharedResource>>();
        var lookups = Lookups().ToList();
        Assert.True(lookups.Count > 1000, $"only {lookups.Count} lookups found in the source");

        var faults = new List<string>();
        foreach (var (key, arguments, where) in lookups)
        {
            var text = localizer[key];
            if (text.ResourceNotFound || string.IsNullOrWhiteSpace(text.Value))
            {
                faults.Add($"{where}: {key} has no text");
                continue;
            }
            var placeholders = Regex.Matches(text.Value, @"\{(\d+)[^}]*\}").Select(m => int.Parse(m.Groups[1].Value)).Distinct().Order();
            if (!placeholders.SequenceEqual(Enumerable.Range(0, arguments)))
                faults.Add($"{where}: {key} gets {arguments} arguments but its text is \"{text.Value}\"");
        }
        Assert.True(faults.Count == 0, string.Join("\n", faults.Distinct()));
    }

    private static IEnumerable<(string Key, int Arguments, string Where)> Lookups()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "011_BradeTroWeb")))
            root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var source = Path.Combine(root, "011_BradeTroWeb", "src");
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
                     .Where(f => f.EndsWith(".razor") || f.EndsWith(".cs") || f.EndsWith(".cshtml")))
        {
            var code = File.ReadAllText(file);
            var where = Path.GetRelativePath(source, file);
            foreach (Match match in Lookup.Matches(code))
            {
                var (arguments, end) = Arguments(code, match.Index + match.Length);
                if (match.Groups["wrap"].Success && arguments == 0)
                    (arguments, _) = Arguments(code, end + 1);
                yield return (match.Groups["key"].Value, arguments, where);
            }
            foreach (var pattern in Indirect)
                foreach (Match match in pattern.Matches(code))
                    foreach (Capture key in match.Groups["key"].Captures)
                        yield return (key.Value, 0, where);
        }
    }

    /// <summary>
    /// Counts the arguments that follow a key, up to the bracket that closes the call, and returns
    /// where that bracket is. A new object[] { a, b } counts its items, as params receives them.
    /// </summary>
    private static (int Count, int End) Arguments(string code, int at)
    {
        var (count, depth) = (0, 0);
        for (var i = at; i < code.Length; i++)
        {
            switch (code[i])
            {
                case '"':
                    while (code[++i] != '"') if (code[i] == '\\') i++;
                    break;
                case '\'':
                    while (code[++i] != '\'') if (code[i] == '\\') i++;
                    break;
                case '(' or '[':
                    depth++;
                    break;
                case ')' or ']' when depth == 0:
                    return (count, i);
                case ')' or ']':
                    depth--;
                    break;
                case ',' when depth == 0:
                    count++;
                    break;
            }
        }
        return (count, code.Length);
    }
}
