using System;
using System.ClientModel;
using Ixtetor.AIManagement.Factory;
using Microsoft.Extensions.AI;
using OpenAI;
using OpenAI.Chat;

namespace Ixtetor.AIManagement.Chat;

/// <summary>
/// Makes the chat client of a workspace for one provider, named by ProviderName.
/// </summary>
public interface IChatClientFactory
{
    string ProviderName { get; }

    IChatClient Create(ChatClientCreationConfiguration configuration);
}

/// <summary>
/// The "OpenAI" provider: the workspace's model and key, against any OpenAI-compatible server that
/// ApiBaseUrl names.
/// </summary>
public class OpenAIChatClientFactory : IChatClientFactory
{
    public string ProviderName => "OpenAI";

    public IChatClient Create(ChatClientCreationConfiguration configuration)
        => new ChatClient(
                configuration.ModelName,
                new ApiKeyCredential(configuration.ApiKey.IsNullOrEmpty() ? "none" : configuration.ApiKey),
                new OpenAIClientOptions { Endpoint = configuration.ApiBaseUrl.IsNullOrWhiteSpace() ? null : new Uri(configuration.ApiBaseUrl) })
            .AsIChatClient();
}
