/*
 * Eleven categories of solution compatibility problem, numbered 0 to 10, covering contract, source
 * metadata, placement, identity and package issues.
 */
namespace Telsaren.Studio.Models;

public enum SolutionCompatibilityCategory
{
    UnsupportedContract = 0,
    MissingSourceMetadata = 1,
    InvalidSourceMetadata = 2,
    UnreferencedSource = 3,
    MissingSourceFile = 4,
    OrphanLayout = 5,
    InvalidSourcePlacement = 6,
    ConflictingIdentity = 7,
    InterruptedSourceUpdate = 8,
    UnrepresentedOwnedContent = 9,
    InvalidPackage = 10,
}
