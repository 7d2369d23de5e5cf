using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests;

/// <summary>
/// Every text of src/Resx/DalrodexResources.resx reads back through the designer class,
/// and every text the code formats fits the arguments its callers pass.
/// </summary>
public class ResourceTests
{
    private static string Src([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "../../src"));

    private static readonly Dictionary<string, string> Resx = XDocument.Load(Path.Combine(Src(), "Resx/DalrodexResources.resx")).Root
        .Elements("data").ToDictionary(d => (string)d.Attribute("name"), d => (string)d.Element("value"));

    [Fact]
    public void EveryKeyReadsBackNonEmptyThroughTheDesignerClass()
    {
        var missing = Resx.Keys.Where(key =>
            typeof(DalrodexResources).GetProperty(key, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null) is not string text
            || string.IsNullOrWhiteSpace(text) || text != Resx[key]).ToList();

        Assert.Empty(missing);
    }

    [Fact]
    public void EveryFormattedTextTakesTheArgumentsItsCallersPass()
    {
        var call = new Regex(@"Format\(\s*(?:ZennoRa\.)?(?:Resx\.)?DalrodexResources\.(\w+)");
        var placeholder = new Regex(@"(?<!\{)\{(\d+)[^{}]*\}");
        var counts = new Dictionary<string, List<int>>();
        foreach (var file in Directory.EnumerateFiles(Src(), "*.cs", SearchOption.AllDirectories).Where(f => !f.Contains("/obj/") && !f.Contains("/bin/")))
        {
            var code = File.ReadAllText(file);
            foreach (Match m in call.Matches(code))
            {
                var args = Arguments(code, m.Index + m.Length);
                // A lone `args` hands on the caller's params array, which its callers may leave empty.
                var count = args.Count == 1 && args[0] == "args" ? 0 : args.Count;
                (counts.TryGetValue(m.Groups[1].Value, out var list) ? list : counts[m.Groups[1].Value] = new()).Add(count);
            }
        }

        var wrong = new List<string>();
        foreach (var (key, list) in counts)
        {
            var text = Resx.GetValueOrDefault(key) ?? "";
            var used = placeholder.Matches(text).Select(p => int.Parse(p.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
            // Every call must format; where all calls pass the same number, the text uses them all.
            if (used > list.Min() || (list.Distinct().Count() == 1 && used < list[0]))
                wrong.Add($"{key}: gets {string.Join("/", list.Distinct())}, uses {used}");
            else
                string.Format(text, Enumerable.Repeat<object>("x", list.Min()).ToArray());
        }

        Assert.Empty(wrong);
    }

    /// <summary>The arguments after the first, up to the call's closing parenthesis (strings and nesting skipped).</summary>
    private static List<string> Arguments(string code, int at)
    {
        var args = new List<string>();
        var depth = 0;
        var start = -1;
        for (var i = at; i < code.Length; i++)
        {
            var c = code[i];
            if (c is '"' or '\'')
            {
                for (i++; code[i] != c; i++)
                    if (code[i] == '\\') i++;
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth > 0) depth--;
            else if ((c == ',' || c == ')') && depth == 0)
            {
                if (start >= 0) args.Add(code[start..i].Trim());
                if (c == ')') return args;
                start = i + 1;
            }
        }
        return args;
    }
}
