/*
 * Registers the domain's repositories, managers, configuration stores, provider factories and
 * resolvers, plus an in-process distributed cache. Most services are transient; the chat,
 * embedding and vector-store factories and the tool catalog cache are singletons, and the RAG
 * source collector is scoped. A provider is added by registering another implementation of a
 * factory interface: EmbeddingClientResolver receives every IEmbeddingGeneratorFactory and picks
 * one by ProviderName.
 */
using Ixtetor.AIManagement.Abstractions;
using Ixtetor.AIManagement.BackgroundJobs;
using Ixtetor.AIManagement.Chat;
using Ixtetor.AIManagement.Embeddings;
using Ixtetor.AIManagement.Mcp;
using Ixtetor.AIManagement.McpServers;
using Ixtetor.AIManagement.Rag;
using Ixtetor.AIManagement.VectorStores;
using Ixtetor.AIManagement.WorkspaceDataSources;
using Ixtetor.AIManagement.Workspaces;
using Ixtetor.AIManagement.Workspaces.Configuration;
using Ixtetor.AIManagement.Workspaces.Resolver;
using Ixtetor.Vcp.BackgroundJobs;
using Ixtetor.Vcp.Modularity;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.AIManagement;

/// <summary>
/// Registers the module's repositories, managers, stores and providers.
/// </summary>
public class AIManagementDomainModule : VcpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        // Backs IDistributedCache, and with it McpToolCatalogCache, with process memory, so cached
        // tool lists are neither shared between processes nor kept across restarts.
        services.AddDistributedMemoryCache();

        services.AddTransient<IWorkspaceRepository, WorkspaceRepository>();
        services.AddTransient<IMcpServerRepository, McpServerRepository>();
        services.AddTransient<IWorkspaceDataSourceRepository, WorkspaceDataSourceRepository>();

        services.AddTransient<ApplicationWorkspaceManager>();
        services.AddTransient<McpServerManager>();
        services.AddTransient<WorkspaceDataSourceManager>();
        services.AddTransient<IWorkspaceSaver, WorkspaceSaver>();
        services.AddTransient<WorkspaceConfigurationStore>();
        // Forwards the interface to the concrete registration so that both resolve the same type;
        // being transient, each resolution still gets a new instance.
        services.AddTransient<IWorkspaceConfigurationStore>(sp => sp.GetRequiredService<WorkspaceConfigurationStore>());

        services.AddTransient<IChatClientResolver, ChatClientResolver>();
        services.AddSingleton<IChatClientFactory, OpenAIChatClientFactory>();
        services.AddTransient<EmbeddingClientResolver>();
        services.AddSingleton<IEmbeddingGeneratorFactory, OpenAIEmbeddingGeneratorFactory>();
        services.AddScoped<IRagSourceCollector, RagSourceCollector>();

        services.AddTransient<VectorStoreResolver>();
        services.AddTransient<VectorStoreInitializer>();
        services.AddSingleton<IVectorStoreFactory, InMemoryVectorStoreFactory>();
        // The job is found through its argument type, IndexDocumentJobArgs.
        services.AddTransient<IAsyncBackgroundJob<IndexDocumentJobArgs>, IndexDocumentJob>();

        services.AddSingleton<IMcpToolCatalogCache, McpToolCatalogCache>();
        services.AddTransient<IMcpServerConfigurationStore, McpServerConfigurationStore>();
        services.AddTransient<IMcpClientFactory, McpClientFactory>();
    }
}
