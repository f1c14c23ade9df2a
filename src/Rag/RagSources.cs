using System.Collections.Generic;

namespace Ixtetor.AIManagement.Rag;

public enum RagSourceDetailLevel
{
    None,
    Grouped,
    Detailed
}

/// <summary>
/// A document chunk that a search gave the model.
/// </summary>
public class RagSource
{
    public string FileName { get; set; } = string.Empty;

    public string DataSourceId { get; set; } = string.Empty;

    public int ChunkIndex { get; set; }

    public double SimilarityScore { get; set; }

    public string Content { get; set; } = string.Empty;
}

public interface IRagSourceCollector
{
    IReadOnlyList<RagSource> Sources { get; }

    void Add(RagSource source);
}

/// <summary>
/// One per service scope, so that a request's searches and its response share it.
/// </summary>
public class RagSourceCollector : IRagSourceCollector
{
    private readonly List<RagSource> _sources = [];

    public IReadOnlyList<RagSource> Sources
    {
        get
        {
            lock (_sources)
            {
                return _sources.ToArray();
            }
        }
    }

    public void Add(RagSource source)
    {
        lock (_sources)
        {
            _sources.Add(source);
        }
    }
}
