using System;
using System.Collections.Generic;
using Ixtetor.Vcp.Domain.Entities;

namespace Ixtetor.AIManagement.ApplicationWorkspaceProviders;

/// <summary>
/// The providers that an application supports, as it saved them.
/// </summary>
public class ApplicationAIProvider(Guid id, string applicationName) : Entity<Guid>(id)
{
    public string ApplicationName { get; } = applicationName;

    public List<string> SupportedProviders { get; set; } = [];

    public List<string> SupportedEmbedderProviders { get; set; } = [];

    public List<string> SupportedVectorStoreProviders { get; set; } = [];
}
