namespace Oblatix.CyveTor.Shared.Tagging;

public record Tag(int TagId, string Name);

public enum TagMode
{
    /// <summary>
    /// Adds the source's tags that the target lacks, keeping their ids.
    /// </summary>
    MergePreserveIds
}
