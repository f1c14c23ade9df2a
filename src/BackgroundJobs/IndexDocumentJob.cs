/*
 * Indexes one uploaded document for retrieval. ExecuteAsync loads the data source and its
 * workspace, reads the blob as text and splits it with SplitIntoChunks. It embeds the chunks with
 * the workspace's embedder and replaces the document's chunks in the workspace's vector store. The
 * data source entity is marked with success or failure and saved once at the end, so a failure
 * inside the try is recorded rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Ixtetor.AIManagement.Embeddings;
using Ixtetor.AIManagement.VectorStores;
using Ixtetor.AIManagement.WorkspaceDataSources;
using Ixtetor.AIManagement.Workspaces;
using Ixtetor.Vcp.BackgroundJobs;
using Ixtetor.Vcp.BlobStoring;
using Ixtetor.Vcp.Timing;

namespace Ixtetor.AIManagement.BackgroundJobs;

public class IndexDocumentJobArgs
{
    public Guid DataSourceId { get; set; }
}

/// <summary>
/// Indexes a document: its text in chunks, each embedded and stored in the workspace's vector store
/// in place of the document's earlier chunks. A failure is recorded on the document.
/// </summary>
public class IndexDocumentJob(
    IWorkspaceDataSourceRepository dataSourceRepository,
    IWorkspaceRepository workspaceRepository,
    IBlobContainer<WorkspaceDataSourceBlobContainer> blobContainer,
    EmbeddingClientResolver embeddingClientResolver,
    VectorStoreResolver vectorStoreResolver,
    IClock clock) : IAsyncBackgroundJob<IndexDocumentJobArgs>
{
    protected const int MaxChunkLength = 1000;

    public virtual async Task ExecuteAsync(IndexDocumentJobArgs args)
    {
        // This lookup is outside the try, so a failure here records nothing and propagates out of
        // ExecuteAsync.
        var dataSource = await dataSourceRepository.GetAsync(args.DataSourceId);
        try
        {
            var workspace = await workspaceRepository.GetAsync(dataSource.WorkspaceId);
            using var reader = new StreamReader(await blobContainer.GetAsync(dataSource.BlobName));
            var chunks = SplitIntoChunks(await reader.ReadToEndAsync());
            var generator = await embeddingClientResolver.ResolveAsync(workspace);
            // Text with no paragraphs makes no call to the embedder and stores no chunks.
            var embeddings = chunks.Count == 0 ? [] : await generator.GenerateAsync(chunks);
            var vectorStore = await vectorStoreResolver.ResolveAsync(workspace);

            // Deleting first lets a re-index replace the earlier chunks, whose count may differ,
            // with indices starting again at 0.
            await vectorStore.DeleteByDataSourceIdAsync(dataSource.Id);
            await vectorStore.UpsertAsync(chunks.Select((text, index) => new VectorStoreChunk
            {
                WorkspaceId = workspace.Id,
                DataSourceId = dataSource.Id,
                FileName = dataSource.FileName,
                ChunkIndex = index,
                Text = text,
                Vector = embeddings[index].Vector.ToArray()
            }));

            // On failure these are left as they were, so a document processed earlier still shows
            // IsProcessed beside the new LastError.
            dataSource.IsProcessed = true;
            dataSource.ProcessedTime = clock.Now;
        }
        catch (Exception ex)
        {
            dataSource.LastError = ex.Message;
            dataSource.LastErrorTime = clock.Now;
        }

        await dataSourceRepository.UpdateAsync(dataSource);
    }

    /// <summary>
    /// Paragraphs joined into chunks of up to MaxChunkLength characters; a longer paragraph is a
    /// chunk of its own.
    /// </summary>
    protected virtual List<string> SplitIntoChunks(string text)
    {
        var chunks = new List<string>();
        var current = new StringBuilder();
        // Line endings are normalized so "\r\n\r\n" also separates paragraphs; paragraphs are
        // trimmed and blank ones dropped.
        foreach (var paragraph in text.ReplaceLineEndings("\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The check leaves out the two-character separator, so a chunk can reach
            // MaxChunkLength + 2. With paragraphs of 600, 300 and 200 characters, the first two
            // join into a 902-character chunk, and the third starts a new one since 902 + 200 >
            // 1000. A single paragraph over 1000 stays whole.
            if (current.Length > 0 && current.Length + paragraph.Length > MaxChunkLength)
            {
                chunks.Add(current.ToString());
                current.Clear();
            }
            current.Append(current.Length > 0 ? "\n\n" : string.Empty).Append(paragraph);
        }
        if (current.Length > 0)
        {
            chunks.Add(current.ToString());
        }
        return chunks;
    }
}
