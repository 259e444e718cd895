/*
 * Pairs a repository path with an object id as one HEAD file entry.
 */
namespace Telsaren.Studio.Services.SourceControl;

internal sealed record GitHeadFileEntry(
    string RepositoryPath,
    string ObjectId);
