namespace Ixtetor.AIManagement.Localization;

/// <summary>
/// The module's localization resource; a key with no text comes back as itself.
/// </summary>
public class AIManagementResource
{
}
