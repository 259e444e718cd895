/*
 * Packs the results of one mobile-host probe into a single immutable value. It holds the resolved
 * tools, the system Xcode selection, the stable and volatile inventories, a fingerprint pair and
 * two flags. Each readonly field is written only by the constructor or by an init accessor, so a
 * with-expression yields a changed copy and leaves the source snapshot untouched. As a record, two
 * snapshots compare equal when all eight fields are equal.
 */
namespace Telsaren.Studio.Services.MobileHost
{
    internal sealed record MobileProbeSnapshot
    {
        private readonly MobileResolvedTools tools;
        /// <summary>
        /// The Xcode selection is kept as a probe outcome rather than a bare string, so a probe
        /// that did not yield a path is still carried as a value.
        /// </summary>
        private readonly MobileProbeOutcome<string> systemXcodeSelection;
        private readonly MobileStableToolInventory stable;
        private readonly MobileVolatileProbeResults volatileResults;
        /// <summary>
        /// Fingerprint and FingerprintId are stored as given and are never derived or checked
        /// against each other here.
        /// </summary>
        private readonly string fingerprint;
        private readonly string fingerprintId;
        /// <summary>
        /// These flags are plain stored values that callers set. Nothing in this type computes them
        /// from the other fields.
        /// </summary>
        private readonly bool reusedCache;
        private readonly bool environmentChanged;

        /// <summary>
        /// The parameter names match the property names, so positional construction, object
        /// initializers and Deconstruct all line up. No argument is validated, and a null is stored
        /// as passed.
        /// </summary>
        public MobileProbeSnapshot(MobileResolvedTools Tools, MobileProbeOutcome<string> SystemXcodeSelection, MobileStableToolInventory Stable, MobileVolatileProbeResults Volatile, string Fingerprint, string FingerprintId, bool ReusedCache, bool EnvironmentChanged)
        {
            this.tools = Tools;
            this.systemXcodeSelection = SystemXcodeSelection;
            this.stable = Stable;
            this.volatileResults = Volatile;
            this.fingerprint = Fingerprint;
            this.fingerprintId = FingerprintId;
            this.reusedCache = ReusedCache;
            this.environmentChanged = EnvironmentChanged;
        }

        public MobileResolvedTools Tools {
            get {
                return this.tools;
            }
            // This init accessor, like the others, writes the readonly field, which is why it can
            // only run during construction or a with-expression.
            init {
                this.tools = value;
            }
        }

        public MobileProbeOutcome<string> SystemXcodeSelection {
            get {
                return this.systemXcodeSelection;
            }
            init {
                this.systemXcodeSelection = value;
            }
        }

        public MobileStableToolInventory Stable {
            get {
                return this.stable;
            }
            init {
                this.stable = value;
            }
        }

        public MobileVolatileProbeResults Volatile {
            get {
                return this.volatileResults;
            }
            init {
                this.volatileResults = value;
            }
        }

        public string Fingerprint {
            get {
                return this.fingerprint;
            }
            init {
                this.fingerprint = value;
            }
        }

        public string FingerprintId {
            get {
                return this.fingerprintId;
            }
            init {
                this.fingerprintId = value;
            }
        }

        public bool ReusedCache {
            get {
                return this.reusedCache;
            }
            init {
                this.reusedCache = value;
            }
        }

        public bool EnvironmentChanged {
            get {
                return this.environmentChanged;
            }
            init {
                this.environmentChanged = value;
            }
        }

        /// <summary>
        /// The out parameters follow the constructor's order, so `var (tools, selection, stable,
        /// vol, fp, id, reused, changed) = snapshot` unpacks all eight values in place.
        /// </summary>
        public void Deconstruct(out MobileResolvedTools Tools, out MobileProbeOutcome<string> SystemXcodeSelection, out MobileStableToolInventory Stable, out MobileVolatileProbeResults Volatile, out string Fingerprint, out string FingerprintId, out bool ReusedCache, out bool EnvironmentChanged)
        {
            Tools = this.Tools;
            SystemXcodeSelection = this.SystemXcodeSelection;
            Stable = this.Stable;
            Volatile = this.Volatile;
            Fingerprint = this.Fingerprint;
            FingerprintId = this.FingerprintId;
            ReusedCache = this.ReusedCache;
            EnvironmentChanged = this.EnvironmentChanged;
        }
    }
}
