namespace CleanSweep.Core.Models;

/// <summary>The shipped rules and their categories.</summary>
public sealed class RuleCatalog
{
    public IEnumerable<RuleCategory> Categories => throw new NotImplementedException();
    public IEnumerable<CleanRule> Rules => throw new NotImplementedException();

    public IEnumerable<CleanRule> ForCategory(string categoryId) => throw new NotImplementedException();

    public static RuleCatalog LoadDefault() => throw new NotImplementedException();
}
