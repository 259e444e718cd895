namespace Telsaren.Studio.Navigation;

/// <summary>The application resource App.axaml registers under the key "Locator".</summary>
public sealed class AttachmentLocator
{
}
