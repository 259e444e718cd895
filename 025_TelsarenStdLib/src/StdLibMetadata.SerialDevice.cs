/*
 * Registers compile-time metadata for the serial types in a BuiltInTypeRegistry: the SerialParity
 * values, SerialException's error code, and SerialDevice's static lookups and read-only
 * descriptive properties. Each call names the owning type by string, then gives the member name,
 * its TypeSymbol, static or read-only flags and the documentation text.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    // ═══════════════════════════════════════════════════════════════════
    // Serial enums and value members
    // ═══════════════════════════════════════════════════════════════════

    private static void RegisterSerialParityMembers(BuiltInTypeRegistry r)
    {
        // Each (name, doc) pair becomes one static read-only property typed SerialParity, which
        // makes the values reachable as SerialParity.None and so on; adding a parity value means
        // adding a tuple here.
        foreach (var (name, doc) in new[]
        {
            ("None", "No parity bit."),
            ("Odd", "Odd parity."),
            ("Even", "Even parity."),
            ("Mark", "Mark parity."),
            ("Space", "Space parity."),
        })
        {
            r.RegisterProperty("SerialParity", name, TypeSymbol.SerialParity, isStatic: true, isReadOnly: true, documentation: doc);
        }
    }

    /// <summary>
    /// Code is an instance property, not static, so it is read from a caught exception value and
    /// yields a SerialError.
    /// </summary>
    private static void RegisterSerialExceptionMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("SerialException", "Code", TypeSymbol.SerialError,
            isReadOnly: true,
            documentation: "The SerialError code indicating the type of failure.");
    }

    private static void RegisterSerialDeviceMembers(BuiltInTypeRegistry r)
    {
        // The empty new() is an empty parameter list, so Devices takes no arguments and returns an
        // array of SerialDevice.
        r.RegisterMethod("SerialDevice", "Devices", new(), TypeSymbol.ArrayOf(TypeSymbol.SerialDevice), isStatic: true,
            documentation: "Returns a fresh snapshot of available serial devices.");

        // WithName and WithPort share the SerialDevice return type; their documentation says a
        // miss yields Nothing rather than an error.
        r.RegisterMethod("SerialDevice", "WithName", new()
        {
            Param("name", TypeSymbol.String),
        }, TypeSymbol.SerialDevice, isStatic: true,
            documentation: "Returns the serial device with the specified display name, or Nothing.");

        r.RegisterMethod("SerialDevice", "WithPort", new()
        {
            Param("portName", TypeSymbol.String),
        }, TypeSymbol.SerialDevice, isStatic: true,
            documentation: "Returns the serial device with the specified port name, or Nothing.");

        // From here on, every member is an instance read-only property; the string ones are
        // documented as empty strings, not Nothing, when the value is unknown.
        r.RegisterProperty("SerialDevice", "Name", TypeSymbol.String, isReadOnly: true,
            documentation: "The best-effort display name for the serial device.");
        r.RegisterProperty("SerialDevice", "PortName", TypeSymbol.String, isReadOnly: true,
            documentation: "The operating-system port name used to open the device.");
        r.RegisterProperty("SerialDevice", "Path", TypeSymbol.String, isReadOnly: true,
            documentation: "The operating-system path or port name for the device.");
        r.RegisterProperty("SerialDevice", "Manufacturer", TypeSymbol.String, isReadOnly: true,
            documentation: "The best-effort manufacturer name, or an empty string when unknown.");
        r.RegisterProperty("SerialDevice", "VendorID", TypeSymbol.String, isReadOnly: true,
            documentation: "The USB vendor ID in uppercase hexadecimal, or an empty string when unknown.");
        r.RegisterProperty("SerialDevice", "ProductID", TypeSymbol.String, isReadOnly: true,
            documentation: "The USB product ID in uppercase hexadecimal, or an empty string when unknown.");
        r.RegisterProperty("SerialDevice", "SerialNumber", TypeSymbol.String, isReadOnly: true,
            documentation: "The device serial number, or an empty string when unknown.");
        r.RegisterProperty("SerialDevice", "Transport", TypeSymbol.SerialTransport, isReadOnly: true,
            documentation: "The detected serial transport.");
        // IsUSB and IsBluetooth are plain Booleans beside the Transport property, which is typed
        // SerialTransport.
        r.RegisterProperty("SerialDevice", "IsUSB", TypeSymbol.Boolean, isReadOnly: true,
            documentation: "True when the device appears to be USB or USB-serial.");
        r.RegisterProperty("SerialDevice", "IsBluetooth", TypeSymbol.Boolean, isReadOnly: true,
            documentation: "True when the device appears to be Bluetooth serial.");
    }
}
