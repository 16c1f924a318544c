namespace Cordyceps.Core;

/// <summary>One branch of a data tree as TreeSummary reads it: its path, item count and nulls.</summary>
public sealed class TreeBranch
{
    public TreeBranch(int[] path, int count, int nulls)
    {
        Path = path;
        Count = count;
        Nulls = nulls;
    }

    public int[] Path { get; }
    public int Count { get; }
    public int Nulls { get; }

    public string PathText => "{" + string.Join(";", Path) + "}";
}
