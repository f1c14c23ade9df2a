/*
 * Handles files attached to workspaces as data sources, using the repository, the blob container,
 * the background job manager and the configured options together. An upload has to happen in this
 * order: check the extension, buffer the whole stream, check the size, create the entity through
 * the manager, save the bytes to the blob, insert the entity, then queue an indexing job for its
 * id. Re-indexing resets the processing and error fields on existing records and queues that same
 * job again. The other methods read, update, delete, list or download records, and each is guarded
 * by a permission policy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.AIManagement.BackgroundJobs;
using Microsoft.AspNetCore.Authorization;
using Ixtetor.Vcp;
using Ixtetor.Vcp.Application.Dtos;
using Ixtetor.Vcp.BackgroundJobs;
using Ixtetor.Vcp.BlobStoring;
using Ixtetor.Vcp.Content;
using Ixtetor.Vcp.Domain.Repositories;
using Microsoft.Extensions.Options;

namespace Ixtetor.AIManagement.WorkspaceDataSources
{
    [Authorize("AIManagement.WorkspaceDataSources")]
    public class WorkspaceDataSourceAppService : AIManagementAppService, IWorkspaceDataSourceAppService
    {
        protected IWorkspaceDataSourceRepository Repository { get; }
        protected WorkspaceDataSourceManager Manager { get; }
        protected IBlobContainer<WorkspaceDataSourceBlobContainer> BlobContainer { get; }
        protected IBackgroundJobManager BackgroundJobManager { get; }
        protected WorkspaceDataSourceOptions Options { get; }

        public WorkspaceDataSourceAppService(
            IWorkspaceDataSourceRepository repository,
            WorkspaceDataSourceManager manager,
            IBlobContainer<WorkspaceDataSourceBlobContainer> blobContainer,
            IBackgroundJobManager backgroundJobManager,
            IOptions<WorkspaceDataSourceOptions> options)
        {
            Repository = repository;
            Manager = manager;
            BlobContainer = blobContainer;
            BackgroundJobManager = backgroundJobManager;
            // Only the resolved options value is kept, so every method reads the same extension
            // list, size limit and content type map.
            Options = options.Value;
        }

        [Authorize("AIManagement.WorkspaceDataSources")]
        public virtual Task<WorkspaceDataSourceUploadOptionsDto> GetUploadOptionsAsync()
        {
            // The answer is built only from options and is already known, so it is wrapped in a
            // completed task; the extension list is copied into an array for the DTO.
            return Task.FromResult(new WorkspaceDataSourceUploadOptionsDto
            {
                AllowedFileExtensions = Options.AllowedFileExtensions.ToArray(),
                AllowedFileExtensionsDisplay = Options.GetAllowedExtensionsDisplay(),
                AcceptAttribute = Options.GetAcceptAttribute(),
                MaxFileSize = Options.MaxFileSize,
                MaxFileSizeDisplay = Options.GetMaxFileSizeDisplay()
            });
        }

        [Authorize("AIManagement.WorkspaceDataSources.Create")]
        public virtual async Task<WorkspaceDataSourceDto> UploadAsync(Guid workspaceId, IRemoteStreamContent file)
        {
            // Directory parts of the client name are dropped, so "docs/report.PDF" becomes
            // "report.PDF". A null name is turned into an empty string first.
            var fileName = Path.GetFileName(file.FileName ?? string.Empty);
            // Lowercasing turns "report.PDF" into ".pdf" before the allowed-extension check and
            // before the content type lookup.
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (!Options.AllowedFileExtensions.Contains(extension))
            {
                throw new BusinessException("AIManagement:FileExtensionNotAllowed")
                    .WithData("Extension", extension)
                    .WithData("AllowedExtensions", Options.GetAllowedExtensionsDisplay());
            }

            // The upload is copied into memory so the limit is checked against the bytes actually
            // received.
            using var content = new MemoryStream();
            await file.GetStream().CopyToAsync(content);
            if (content.Length > Options.MaxFileSize)
            {
                throw new BusinessException("AIManagement:FileTooLarge")
                    .WithData("MaxFileSize", Options.GetMaxFileSizeDisplay());
            }

            // The manager builds the entity, including the BlobName that the bytes are saved
            // under.
            var entity = await Manager.CreateAsync(workspaceId, fileName, GetContentTypeFromExtension(extension));
            // Copying left the stream at its end, so without this reset the blob would be saved
            // with no content.
            content.Position = 0;
            // The blob is written before the record is inserted, and any existing blob under the
            // same name is overwritten.
            await BlobContainer.SaveAsync(entity.BlobName, content, overrideExisting: true);
            await Repository.InsertAsync(entity);

            // The job is queued only after the insert and carries just the entity id.
            await BackgroundJobManager.EnqueueAsync(new IndexDocumentJobArgs
            {
                DataSourceId = entity.Id
            });

            return ObjectMapper.Map<WorkspaceDataSource, WorkspaceDataSourceDto>(entity);
        }

        [Authorize("AIManagement.WorkspaceDataSources.Update")]
        public virtual async Task<WorkspaceDataSourceDto> UpdateAsync(
            Guid id,
            WorkspaceDataSourceUpdateInput input)
        {
            var entity = await Repository.GetAsync(id);
            entity.Description = input.Description;
            entity.IsProcessed = input.IsProcessed;
            // ProcessedTime is set only the first time the source is marked processed, so an
            // existing timestamp is kept. Setting IsProcessed to false leaves ProcessedTime as it
            // is.
            if (input.IsProcessed)
            {
                if (!entity.ProcessedTime.HasValue)
                {
                    entity.ProcessedTime = Clock.Now;
                }
            }

            var updatedEntity = await Repository.UpdateAsync(entity);

            return ObjectMapper.Map<WorkspaceDataSource, WorkspaceDataSourceDto>(updatedEntity);
        }

        [Authorize("AIManagement.WorkspaceDataSources.Delete")]
        public virtual async Task DeleteAsync(Guid id)
        {
            var entity = await Repository.GetAsync(id);
            // Deletion goes through the manager rather than straight to the repository.
            await Manager.DeleteAsync(entity);
        }

        [Authorize("AIManagement.WorkspaceDataSources")]
        public virtual async Task<WorkspaceDataSourceDto> GetAsync(Guid id)
        {
            var entity = await Repository.GetAsync(id);
            return ObjectMapper.Map<WorkspaceDataSource, WorkspaceDataSourceDto>(entity);
        }

        [Authorize("AIManagement.WorkspaceDataSources")]
        public virtual async Task<PagedResultDto<WorkspaceDataSourceDto>> GetListAsync(
            WorkspaceDataSourceGetListInput input)
        {
            // The count uses the same filter as the list but no paging, so it gives the total
            // number of matches across every workspace rather than the size of this page.
            var totalCount = await Repository.GetFilteredCountAsync(input.Filter);
            var entities = await Repository.GetFilteredPagedListAsync(
                input.SkipCount, input.MaxResultCount, input.Sorting, input.Filter);

            return new PagedResultDto<WorkspaceDataSourceDto>(
                totalCount,
                ObjectMapper.Map<List<WorkspaceDataSource>, List<WorkspaceDataSourceDto>>(entities));
        }

        [Authorize("AIManagement.WorkspaceDataSources")]
        public virtual async Task<PagedResultDto<WorkspaceDataSourceDto>> GetListByWorkspaceIdAsync(
            Guid workspaceId, WorkspaceDataSourceGetListInput input)
        {
            // Both the count and the page are limited to this workspace and this filter, so the
            // total counts matches in the workspace only.
            var totalCount = await Repository.GetCountByWorkspaceIdAsync(workspaceId, input.Filter);
            var entities = await Repository.GetListByWorkspaceIdAsync(
                workspaceId, input.SkipCount, input.MaxResultCount,
                input.Sorting, input.Filter);

            return new PagedResultDto<WorkspaceDataSourceDto>(
                totalCount,
                ObjectMapper.Map<List<WorkspaceDataSource>, List<WorkspaceDataSourceDto>>(entities));
        }

        [Authorize("AIManagement.WorkspaceDataSources.Download")]
        public virtual async Task<IRemoteStreamContent> DownloadAsync(Guid id)
        {
            var entity = await Repository.GetAsync(id);
            var stream = await BlobContainer.GetAsync(entity.BlobName);

            // The stored file name and content type go back with the blob stream, so the client
            // receives the same name and type it uploaded.
            return new RemoteStreamContent(
                stream,
                entity.FileName,
                entity.ContentType);
        }

        [Authorize("AIManagement.WorkspaceDataSources.ReIndex")]
        public virtual async Task ReIndexAsync(Guid id)
        {
            var entity = await Repository.GetAsync(id);

            // Clearing these fields makes the record look unprocessed and free of errors until the
            // queued job runs again.
            entity.IsProcessed = false;
            entity.ProcessedTime = null;
            entity.LastError = null;
            entity.LastErrorTime = null;
            // The reset is saved before the job is queued.
            await Repository.UpdateAsync(entity);

            await BackgroundJobManager.EnqueueAsync(new IndexDocumentJobArgs
            {
                DataSourceId = entity.Id
            });
        }

        [Authorize("AIManagement.WorkspaceDataSources.ReIndex")]
        public virtual async Task ReIndexAllAsync(Guid workspaceId)
        {
            // A skip of 0 with a take of int.MaxValue, and no sorting or filter, loads every
            // source in the workspace in one list. An empty workspace queues nothing.
            var entities = await Repository.GetListByWorkspaceIdAsync(workspaceId, 0, int.MaxValue, null, null);

            foreach (WorkspaceDataSource dataSource in entities)
            {
                dataSource.IsProcessed = false;
                dataSource.ProcessedTime = null;
                dataSource.LastError = null;
                dataSource.LastErrorTime = null;
                // Each source is saved and queued one at a time, so there is one update and one
                // job per source. If a call fails partway through, the earlier sources stay reset
                // and queued.
                await Repository.UpdateAsync(dataSource);

                await BackgroundJobManager.EnqueueAsync(new IndexDocumentJobArgs
                {
                    DataSourceId = dataSource.Id
                });
            }
        }

        /// <summary>
        /// Looks up the lowercased extension in the configured map. An extension missing from the
        /// map, such as ".xyz", falls back to the generic binary type.
        /// </summary>
        protected virtual string GetContentTypeFromExtension(string extension)
        {
            if (Options.ContentTypeMap.TryGetValue(extension, out string contentType))
            {
                return contentType;
            }

            return "application/octet-stream";
        }
    }
}
