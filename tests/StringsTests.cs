/*
 * Reads the source, without running it, to check that every resource key the product code can
 * reach through Strings has a neutral entry whose placeholders fit its Format arguments.
 * Strings.cs is cut into member bodies, and the other projects are scanned for member uses and
 * direct Get or Format calls. Literal keys passed to members are recorded, and used members are
 * closed over the calls in their bodies. Each Get or Format call in those bodies then yields keys.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using VelsaNia.Engine.Resources;
using Xunit;

namespace VelsaNia.Tests;

public sealed class StringsTests
{
    private static readonly string[] Parts =
        ["VelsaNia.Service", "VelsaNia.Engine", "VelsaNia.Platform.Windows", "VelsaNia.Platform.Linux", "VelsaNia.Cli"];

    /// <summary>Keys Strings builds at run time: the prefix plus an enum member's name.</summary>
    private static readonly Dictionary<string, string[]> RunTimeKeys = new()
    {
        ["Day_Short_"] = Enum.GetNames<DayOfWeek>(),
        ["Schedule_Weekly_"] = Enum.GetNames<DayOfWeek>(),
        ["Gui_Update_"] = Enum.GetNames<VelsaNia.Engine.Update.UpdateMode>(),
    };

    /// <summary>
    /// Every key read by a Strings member that the tree's code uses (directly or through another
    /// used member) has a neutral entry whose placeholders are exactly {0}..{n-1} for its n
    /// Format arguments.
    /// </summary>
    [Fact]
    public void EveryKeyTheCodeUsesHasAnEntryWithMatchingPlaceholders()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // The loop walks up from the test output directory to the first ancestor holding the
        // Engine project folder.
        while (!Directory.Exists(Path.Combine(root.FullName, Parts[1])))
            root = root.Parent!;
        var stringsFile = Path.GetFullPath(Path.Combine(root.FullName, Parts[1], "src", "Resources", "Strings.cs"));
        var source = Code(File.ReadAllText(stringsFile));
        // This captures the name of each public or private static member that is not a class.
        var declarations = Regex.Matches(source, @"^\s*(?:public|private) static (?!class)[\w.?<>\[\]]+ (\w+)", RegexOptions.Multiline);
        // A member's body runs from its declaration to the next one, and the last body runs to the
        // end of the file. The Where drops the plumbing members so that their code is not read as
        // key lookups.
        var bodies = declarations
            .Select((d, i) => (Name: d.Groups[1].Value, Body: source[d.Index..(i + 1 < declarations.Count ? declarations[i + 1].Index : source.Length)]))
            .Where(m => m.Name is not ("Manager" or "_overrideCulture" or "Culture" or "ResourceManager" or "Get" or "Format"))
            .ToDictionary(m => m.Name, m => m.Body);

        var keys = new HashSet<(string Key, int Args)>();
        var used = new HashSet<string>();
        var handedIn = new Dictionary<string, List<string>>(); // member -> literal keys its callers pass
        foreach (var file in Parts.SelectMany(p => Directory.EnumerateFiles(Path.Combine(root.FullName, p), "*.cs", SearchOption.AllDirectories)))
        {
            if (Path.GetFullPath(file) == stringsFile
                || Path.GetRelativePath(root.FullName, file).Split(Path.DirectorySeparatorChar).Any(s => s is "obj" or "bin"))
                continue;
            var code = Code(File.ReadAllText(file));
            // Using aliases of Strings count as owners alongside the name Strings itself.
            var owners = Regex.Matches(code, @"using\s+(\w+)\s*=\s*(?:global::)?VelsaNia\.Engine\.Resources\.Strings\s*;")
                .Select(m => m.Groups[1].Value).Append("Strings");
            var bare = Regex.IsMatch(code, @"using\s+static\s+(?:global::)?VelsaNia\.Engine\.Resources\.Strings\s*;");
            // With a using static directive, a bare name not preceded by a word character or a dot
            // also matches; it is captured in group 2.
            foreach (Match use in Regex.Matches(code, $@"\b(?:{string.Join('|', owners)})\s*\.\s*(\w+)" + (bare ? @"|(?<![\w.])(\w+)" : "")))
            {
                var name = use.Groups[1].Success ? use.Groups[1].Value : use.Groups[2].Value;
                // Names that are neither Get, Format nor a collected member, such as ordinary
                // identifiers caught by the bare pattern, are ignored.
                if (name is not ("Get" or "Format") && !bodies.ContainsKey(name))
                    continue;
                var open = use.Index + use.Length;
                while (open < code.Length && char.IsWhiteSpace(code[open]))
                    open++;
                // Whitespace after the name is skipped. Only a following '(' makes the use a call,
                // and a property read leaves args null.
                var args = open < code.Length && code[open] == '(' ? Args(code, open) : null;
                if (name is "Get" or "Format")
                {
                    if (args is not null)
                        keys.UnionWith(KeysOf(args, name == "Format", []));
                }
                else
                {
                    used.Add(name);
                    if (!handedIn.TryGetValue(name, out var passed))
                        handedIn[name] = passed = [];
                    // String literals in a member's first argument are recorded as keys handed in
                    // by its callers. A call passing "Save" first adds Save to that member's list.
                    if (args is not null)
                        passed.AddRange(Regex.Matches(args[0], "\"(\\w+)\"").Select(m => m.Groups[1].Value));
                }
            }
        }

        // A member called by a used member is used too.
        for (var todo = new Queue<string>(used); todo.TryDequeue(out var member);)
            foreach (Match call in Regex.Matches(bodies[member], @"(?<![\w.])\w+"))
                if (bodies.ContainsKey(call.Value) && used.Add(call.Value))
                    todo.Enqueue(call.Value);

        // Used now includes members reached through calls in other used bodies. call.Index +
        // call.Length - 1 is the position of the '(' that Args starts from.
        foreach (var member in used)
            foreach (Match call in Regex.Matches(bodies[member], @"(?<![\w.])(Get|Format)\s*\("))
                keys.UnionWith(KeysOf(Args(bodies[member], call.Index + call.Length - 1), call.Groups[1].Value == "Format",
                    handedIn.GetValueOrDefault(member, [])));

        // The invariant culture with tryParents false reads only the neutral resources.
        var resources = Strings.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false)!;
        var problems = new List<string>();
        foreach (var (key, args) in keys.OrderBy(k => k.Key))
        {
            var text = resources.GetString(key);
            if (text is null)
            {
                problems.Add($"{key}: no entry");
                continue;
            }
            // Placeholder indexes, with any alignment or format part, are collected once each and
            // sorted, and they must be exactly 0 to args - 1. "{0} of {1:N0}" passes with 2
            // arguments, while "{1}" alone fails with 1.
            var indexes = Regex.Matches(text, @"\{(\d+)(?:[,:][^{}]*)?\}").Select(m => int.Parse(m.Groups[1].Value)).Distinct().Order();
            if (!indexes.SequenceEqual(Enumerable.Range(0, args)))
                problems.Add($"{key}: placeholders {{{string.Join("},{", indexes)}}} for {args} arguments");
        }
        Assert.Empty(problems);
    }

    /// <summary>The keys one Get or Format call reads, with its number of Format arguments.</summary>
    private static IEnumerable<(string, int)> KeysOf(List<string> args, bool format, List<string> handedIn)
    {
        // For Format the first argument is the key and the rest are format arguments, so
        // Format(key, a, b) counts 2; Get counts none.
        var count = format ? args.Count - 1 : 0;
        // A literal followed by + is a prefix completed at run time and is expanded with
        // RunTimeKeys, so "Day_Short_" + day gives seven keys. Otherwise a bare identifier takes
        // the keys its callers handed in, and any other argument yields each literal in it.
        var built = Regex.Match(args[0], "^\"(\\w+)\"\\s*\\+");
        if (built.Success)
        {
            Assert.True(RunTimeKeys.ContainsKey(built.Groups[1].Value), $"key built at run time, unknown to this test: {args[0]}");
            return RunTimeKeys[built.Groups[1].Value].Select(n => (built.Groups[1].Value + n, count));
        }
        // A bare identifier is a key handed in by the member's callers.
        return (Regex.IsMatch(args[0], @"^\w+$") ? handedIn : Regex.Matches(args[0], "\"(\\w+)\"").Select(m => m.Groups[1].Value))
            .Select(k => (k, count));
    }

    /// <summary>The top-level arguments of the call whose '(' is at <paramref name="open"/>.</summary>
    private static List<string> Args(string code, int open)
    {
        // The scan starts at the '(' and keeps a depth over (, [ and {. A comma at depth 1 ends an
        // argument, and the bracket that returns depth to 0 ends the last one, so "()" gives one
        // empty argument.
        var args = new List<string>();
        var start = open + 1;
        for (int i = open, depth = 0; ; i++)
        {
            if (code[i] == '"')
            {
                // String contents are skipped so brackets and commas inside them do not count, and
                // a backslash skips the character after it.
                while (code[++i] != '"')
                    if (code[i] == '\\')
                        i++;
            }
            else if (code[i] is '(' or '[' or '{')
                depth++;
            else if ((code[i] is ')' or ']' or '}' && --depth == 0) || (code[i] == ',' && depth == 1))
            {
                args.Add(code[start..i].Trim());
                start = i + 1;
                if (depth == 0)
                    return args;
            }
        }
    }

    /// <summary>The source without comments; string and char literals stay as they are.</summary>
    private static string Code(string source) => Regex.Replace(source,
        @"(@""(?:[^""]|"""")*""|""(?:[^""\\\n]|\\.)*""|'(?:[^'\\\n]|\\.)*')|//[^\n]*|/\*[\s\S]*?\*/",
        m => m.Groups[1].Success ? m.Value : "");
}
