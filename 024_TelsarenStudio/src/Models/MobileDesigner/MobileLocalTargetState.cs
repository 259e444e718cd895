namespace Telsaren.Studio.Models.MobileDesigner;

/// <summary>
/// The Mobile target chosen for one solution's Mobile project on this machine, with the
/// target-private identities (simulator, device, signing); stored in the preferences by
/// "solution/project" key.
/// </summary>
public sealed class MobileLocalTargetState
{
    public MobileExecutionTarget SelectedTarget { get; set; }
    public string? SelectedSimulatorId { get; set; }
    public string? SelectedDeviceUdid { get; set; }
    public string? DevelopmentTeamId { get; set; }
    public string? DevelopmentSigningIdentityName { get; set; }
    public string? DistributionTeamId { get; set; }
    public string? DistributionSigningIdentityName { get; set; }
    public string? DistributionProvisioningProfileName { get; set; }
    public bool IsMobilePreviewSelected => SelectedTarget == MobileExecutionTarget.MobilePreview;
}
