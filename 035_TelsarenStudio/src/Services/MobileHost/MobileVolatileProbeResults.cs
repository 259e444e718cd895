/*
 * Pairs the simulator-instance probe and the devicectl device probe, wrapping each in
 * MobileProbeOutcome so that a skipped probe still has a value to hold. A whole snapshot carries
 * it as its Volatile part.
 */
namespace Telsaren.Studio.Services.MobileHost
{
    internal sealed record MobileVolatileProbeResults
    {
        private readonly MobileProbeOutcome<MobileSimulatorDeviceInventory> simulatorInstances;
        private readonly MobileProbeOutcome<MobileDevicectlInventory> devices;

        /// <summary>
        /// Both outcomes are stored unchecked, and either one can be a NotRun outcome independently
        /// of the other.
        /// </summary>
        public MobileVolatileProbeResults(MobileProbeOutcome<MobileSimulatorDeviceInventory> SimulatorInstances, MobileProbeOutcome<MobileDevicectlInventory> Devices)
        {
            this.simulatorInstances = SimulatorInstances;
            this.devices = Devices;
        }

        public MobileProbeOutcome<MobileSimulatorDeviceInventory> SimulatorInstances {
            get {
                return this.simulatorInstances;
            }
            init {
                this.simulatorInstances = value;
            }
        }

        public MobileProbeOutcome<MobileDevicectlInventory> Devices {
            get {
                return this.devices;
            }
            init {
                this.devices = value;
            }
        }

        /// <summary>
        /// Builds a result in which both probes are NotRun with the same message, for hosts where
        /// neither probe applies, so callers never receive a null outcome.
        /// </summary>
        internal static MobileVolatileProbeResults AllNotRun()
        {
            return new MobileVolatileProbeResults(MobileProbeOutcome<MobileSimulatorDeviceInventory>.NotRun("No probe runs for this component on this host."), MobileProbeOutcome<MobileDevicectlInventory>.NotRun("No probe runs for this component on this host."));
        }

        /// <summary>
        /// The deconstruction order matches the constructor, with simulator instances first and
        /// devices second.
        /// </summary>
        public void Deconstruct(out MobileProbeOutcome<MobileSimulatorDeviceInventory> SimulatorInstances, out MobileProbeOutcome<MobileDevicectlInventory> Devices)
        {
            SimulatorInstances = this.SimulatorInstances;
            Devices = this.Devices;
        }
    }
}
