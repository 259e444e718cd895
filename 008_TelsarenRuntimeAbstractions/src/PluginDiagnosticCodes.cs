/*
 * Holds the string codes that label plugin diagnostics and a three-level severity scale. The codes
 * and the severity enum are independent: nothing here ties a code to a severity. The codes are
 * constants, so callers can compare them with ordinary string equality.
 */
namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// Every code is "OBP" plus four digits. The leading digit picks a group, and the last three digits
/// count up from 001 inside that group. Because these are const fields, their values are copied
/// into each calling assembly when it is compiled, so changing an existing value only reaches
/// callers that are rebuilt. A new code should take the next free number in its group.
/// </summary>
public static class PluginDiagnosticCodes
{
    /// <summary>
    /// The group with leading digit 0 runs from OBP0001 to OBP0004.
    /// </summary>
    public const string InvalidPackageId = "OBP0001";
    public const string InvalidVersion = "OBP0002";
    public const string InvalidHash = "OBP0003";
    public const string ReservedNamespace = "OBP0004";
    /// <summary>
    /// The manifest-related group runs from OBP1001 to OBP1009 with no gaps.
    /// </summary>
    public const string UnsupportedManifestSchema = "OBP1001";
    public const string MissingRequiredField = "OBP1002";
    public const string UnsupportedCapability = "OBP1003";
    public const string UnsupportedKind = "OBP1004";
    public const string UnsupportedHost = "OBP1005";
    public const string InvalidDependency = "OBP1006";
    public const string InvalidPayloadEntry = "OBP1007";
    public const string InvalidManifestDocument = "OBP1008";
    public const string InvalidDependencyArchive = "OBP1009";
    /// <summary>
    /// The API-document group runs from OBP2001 to OBP2006.
    /// </summary>
    public const string UnsupportedApiSchema = "OBP2001";
    public const string MissingApiField = "OBP2002";
    public const string DuplicateTypeName = "OBP2003";
    public const string DuplicateMember = "OBP2004";
    public const string InvalidMemberSignature = "OBP2005";
    public const string InvalidApiDocument = "OBP2006";
    /// <summary>
    /// The runtime-document group runs from OBP3001 to OBP3005.
    /// </summary>
    public const string UnsupportedRuntimeSchema = "OBP3001";
    public const string MissingRuntimeField = "OBP3002";
    public const string InvalidAsset = "OBP3003";
    public const string InvalidRuntimeDocument = "OBP3004";
    public const string InvalidRid = "OBP3005";
    /// <summary>
    /// The lock-document group runs from OBP4001 to OBP4005.
    /// </summary>
    public const string UnsupportedLockSchema = "OBP4001";
    public const string MissingLockField = "OBP4002";
    public const string LockOrderViolation = "OBP4003";
    public const string InvalidLockEntry = "OBP4004";
    public const string InvalidLockDocument = "OBP4005";
    /// <summary>
    /// The app-runtime group runs from OBP5001 to OBP5004.
    /// </summary>
    public const string UnsupportedAppRuntimeSchema = "OBP5001";
    public const string MissingAppRuntimeField = "OBP5002";
    public const string InvalidStagedAsset = "OBP5003";
    public const string InvalidAppRuntimeDocument = "OBP5004";
    /// <summary>
    /// The archive group runs from OBP6001 to OBP6014, so the next archive code would be OBP6015.
    /// </summary>
    public const string InvalidArchive = "OBP6001";
    public const string InvalidArchiveEntry = "OBP6002";
    public const string DuplicateArchiveEntry = "OBP6003";
    public const string ArchiveEntryLink = "OBP6004";
    public const string ArchiveCompressionBomb = "OBP6005";
    public const string UndeclaredArchiveEntry = "OBP6006";
    public const string MissingArchiveEntry = "OBP6007";
    public const string PayloadHashMismatch = "OBP6008";
    public const string ArchiveContractMismatch = "OBP6009";
    public const string ArchiveDocumentNotCanonical = "OBP6010";
    public const string ArchiveLimitExceeded = "OBP6011";
    public const string DependencyArchiveConflict = "OBP6012";
    public const string InvalidPayloadLayout = "OBP6013";
    public const string InvalidPackInput = "OBP6014";
    /// <summary>
    /// The dependency-graph group runs from OBP7001 to OBP7005.
    /// </summary>
    public const string MissingDependency = "OBP7001";
    public const string DependencyCycle = "OBP7002";
    public const string DependencyVersionConflict = "OBP7003";
    public const string DependencyHashMismatch = "OBP7004";
    public const string GraphLimitExceeded = "OBP7005";
    /// <summary>
    /// The catalog group runs from OBP8001 to OBP8005.
    /// </summary>
    public const string CatalogNameCollision = "OBP8001";
    public const string CatalogNamespaceMismatch = "OBP8002";
    public const string CatalogUnknownHost = "OBP8003";
    public const string CatalogUnknownTypeReference = "OBP8004";
    public const string CatalogMemberHostUnavailable = "OBP8005";
    /// <summary>
    /// The host group is the largest, running from OBP9001 to OBP9022. A new host code would be
    /// OBP9023.
    /// </summary>
    public const string HostSdkNotSupported = "OBP9001";
    public const string HostRidMismatch = "OBP9002";
    public const string HostAssetMissing = "OBP9003";
    public const string HostAssetHashMismatch = "OBP9004";
    public const string HostEntryMissing = "OBP9005";
    public const string HostRegistrationFailed = "OBP9006";
    public const string HostNameCollision = "OBP9007";
    public const string HostMemberUnsupported = "OBP9008";
    public const string HostPackageNotCompatible = "OBP9009";
    public const string HostBufferUnavailable = "OBP9010";
    public const string HostObjectForeignRuntime = "OBP9011";
    public const string HostObjectDisposed = "OBP9012";
    public const string HostAmbiguousConstructor = "OBP9013";
    public const string HostNativeLoadFailed = "OBP9014";
    public const string HostGraphInvalid = "OBP9015";
    public const string HostSharedAssemblyConflict = "OBP9016";
    public const string HostDependencyUnresolved = "OBP9017";
    public const string HostEventArgumentUnsupported = "OBP9018";
    public const string HostAsyncAdmissionFull = "OBP9019";
    public const string HostAsyncSyncConflict = "OBP9020";
    public const string HostAsyncSchedulerFull = "OBP9021";
    public const string HostPictureUnavailable = "OBP9022";
}

/// <summary>
/// Severity is kept separate from the codes, so a code string does not encode its severity.
/// </summary>
public enum PluginDiagnosticSeverity
{
    /// <summary>
    /// The explicit values rise with severity, so a numeric comparison such as severity &gt;=
    /// Warning selects both warnings and errors. Pinning the numbers also keeps each value fixed if
    /// the members are reordered.
    /// </summary>
    Info = 0,
    Warning = 1,
    Error = 2,
}
