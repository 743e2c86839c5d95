/*
 * Loads the rule categories and cleaning rules from a JSON resource embedded in the assembly and
 * serves them as sequences. The constructor copies each category's group onto its rules, so
 * callers need no category lookup.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CleanSweep.Core.Models;

/// <summary>The shipped rules and their categories.</summary>
public sealed class RuleCatalog
{
    private readonly List<RuleCategory> _categories;
    private readonly List<CleanRule> _rules;

    private RuleCatalog(List<RuleCategory> categories, List<CleanRule> rules)
    {
        _categories = categories;
        _rules = rules;
        // A rule with an unknown CategoryId falls back to the Files group; if two categories share
        // an id, the first in file order wins.
        foreach (var rule in rules)
            rule.Group = categories.FirstOrDefault(c => c.Id == rule.CategoryId)?.Group ?? RuleGroup.Files;
    }

    public IEnumerable<RuleCategory> Categories => _categories;
    public IEnumerable<CleanRule> Rules => _rules;

    public IEnumerable<CleanRule> ForCategory(string categoryId) => _rules.Where(r => r.CategoryId == categoryId);

    /// <summary>Reads the rules file embedded in the engine (Models/rules.json).</summary>
    public static RuleCatalog LoadDefault()
    {
        using var stream = typeof(RuleCatalog).Assembly.GetManifestResourceStream("CleanSweep.Core.rules.json")
            ?? throw new InvalidOperationException("The rules file is missing from the engine.");
        // Web defaults read camelCase property names case-insensitively, and the string enum
        // converter reads each category's group by name.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        var file = JsonSerializer.Deserialize<RulesFile>(stream, options)!;
        return new RuleCatalog(file.Categories, file.Rules);
    }

    private sealed record RulesFile(List<RuleCategory> Categories, List<CleanRule> Rules);
}
