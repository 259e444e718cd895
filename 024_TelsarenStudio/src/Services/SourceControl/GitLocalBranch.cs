/*
 * Describes a local branch by its full reference name, short name and object id.
 */
namespace Telsaren.Studio.Services.SourceControl;

internal sealed record GitLocalBranch(
    string FullReferenceName,
    string ShortName,
    string ObjectId);
