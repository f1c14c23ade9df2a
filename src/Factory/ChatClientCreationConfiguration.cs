using System;

namespace Ixtetor.AIManagement.Factory;

/// <summary>
/// What a chat client is built from: a workspace's model settings, and the permission that guards it.
/// </summary>
public class ChatClientCreationConfiguration
{
    public Guid? WorkspaceId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Provider { get; set; }

    public string? ModelName { get; set; }

    public string? ApiKey { get; set; }

    public string? ApiBaseUrl { get; set; }

    public string? SystemPrompt { get; set; }

    public float? Temperature { get; set; }

    public bool IsActive { get; set; }

    public string? RequiredPermissionName { get; set; }
}
