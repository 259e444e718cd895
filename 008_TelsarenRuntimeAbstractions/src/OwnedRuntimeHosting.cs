/*
 * Declares the contract between a hosted package and its runtime. A package receives an
 * IPackageRegistrar tied to one PackageId and uses it to export types and enums and to register
 * constructors, methods, properties and events. Each member is given as a name, a signature string
 * and a delegate. Method-like handlers take an IPluginInvocation: they read arguments by position
 * with typed getters and report back through the Set*Result calls, BeginAsync for asynchronous
 * work, or ThrowPluginError. Events instead take a binder that receives an instance and a raise
 * delegate and returns an IDisposable. The remaining enums and delegates describe pixel data
 * passed as spans or as a pointer with a length.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// Name and 64-bit value of one enum member, passed to ExportEnum as a list.
/// </summary>
public sealed record TelsarenEnumValue(string Name, long Value, string? Description);

public interface IPackageRegistrar
{
    string PackageId { get; }

    void ExportType(string qualifiedTypeName, string? description, string? deprecation);

    void ExportEnum(
        string qualifiedEnumName,
        string? description,
        IReadOnlyList<TelsarenEnumValue> values);

    void RegisterConstructor(
        string qualifiedTypeName,
        string signature,
        TelsarenMethodHandler handler);

    void RegisterSharedMethod(
        string qualifiedTypeName,
        string memberName,
        string signature,
        TelsarenMethodHandler handler);

    void RegisterMethod(
        string qualifiedTypeName,
        string memberName,
        string signature,
        TelsarenMethodHandler handler);

    /// <summary>
    /// Same as the four-argument overload, plus the safeWhilePending flag.
    /// </summary>
    void RegisterMethod(
        string qualifiedTypeName,
        string memberName,
        string signature,
        bool safeWhilePending,
        TelsarenMethodHandler handler);

    /// <summary>
    /// Async registrations add a TelsarenAsyncConcurrency choice; the shared variant below takes
    /// the same parameters, mirroring the RegisterMethod and RegisterSharedMethod split.
    /// </summary>
    void RegisterAsyncMethod(
        string qualifiedTypeName,
        string memberName,
        string signature,
        TelsarenAsyncConcurrency concurrency,
        TelsarenMethodHandler handler);

    void RegisterAsyncSharedMethod(
        string qualifiedTypeName,
        string memberName,
        string signature,
        TelsarenAsyncConcurrency concurrency,
        TelsarenMethodHandler handler);

    /// <summary>
    /// Properties use one method for both instance and shared members, chosen by isShared, instead
    /// of separate shared methods.
    /// </summary>
    void RegisterPropertyGetter(
        string qualifiedTypeName,
        string memberName,
        string signature,
        bool isShared,
        TelsarenMethodHandler handler);

    void RegisterPropertySetter(
        string qualifiedTypeName,
        string memberName,
        string signature,
        bool isShared,
        TelsarenMethodHandler handler);

    void RegisterEvent(
        string qualifiedTypeName,
        string memberName,
        string signature,
        TelsarenEventCoalescing coalescing,
        TelsarenEventBinder binder);
}

/// <summary>
/// Handlers return void, so results travel through the invocation's setters rather than through a
/// return value.
/// </summary>
public delegate void TelsarenMethodHandler(IPluginInvocation invocation);

public interface IPluginInvocation
{
    /// <summary>
    /// Arguments are read by index through the typed getters, and ArgumentCount gives how many
    /// there are.
    /// </summary>
    int ArgumentCount { get; }

    bool GetBoolean(int index);

    long GetInteger(int index);

    double GetDouble(int index);

    string GetString(int index);

    byte[] GetBuffer(int index);

    TelsarenPictureFrame GetPicture(int index);

    DateTime GetDateTime(int index);

    TelsarenColour GetColour(int index);

    TelsarenObject GetObject(int index);

    TelsarenCallable GetCallable(int index);

    TelsarenObject[] GetObjectArray(int index);

    object GetInstance(int index);

    long[] GetIntegerArray(int index);

    double[] GetDoubleArray(int index);

    bool[] GetBooleanArray(int index);

    string[] GetStringArray(int index);

    byte[][] GetBufferArray(int index);

    DateTime[] GetDateTimeArray(int index);

    TelsarenColour[] GetColourArray(int index);

    /// <summary>
    /// Instance arrays are generic and limited to reference types, unlike the fixed-type array
    /// getters.
    /// </summary>
    T[] GetInstanceArray<T>(int index) where T : class;

    void SetBooleanResult(bool value);

    void SetIntegerResult(long value);

    void SetDoubleResult(double value);

    void SetStringResult(string value);

    void SetBufferResult(byte[] value);

    void SetPictureResult(TelsarenPictureFrame value);

    void SetDateTimeResult(DateTime value);

    void SetColourResult(TelsarenColour value);

    void SetObjectResult(TelsarenObject value);

    void SetObjectArrayResult(TelsarenObject[] value);

    void SetIntegerArrayResult(long[] value);

    void SetDoubleArrayResult(double[] value);

    void SetBooleanArrayResult(bool[] value);

    void SetStringArrayResult(string[] value);

    void SetBufferArrayResult(byte[][] value);

    void SetDateTimeArrayResult(DateTime[] value);

    void SetColourArrayResult(TelsarenColour[] value);

    void SetInstanceArrayResult<T>(T[] value) where T : class;

    void SetInstanceResult(object instance);

    void DisposeInstance();

    void SetNothingResult();

    /// <summary>
    /// The work receives an TelsarenAsyncRunner and returns a Task. settle, or settle with the T result
    /// in the generic overload, is supplied alongside it.
    /// </summary>
    void BeginAsync(
        Func<TelsarenAsyncRunner, Task> startWork,
        Action settle);

    void BeginAsync<T>(
        Func<TelsarenAsyncRunner, Task<T>> startWork,
        Action<T> settle);

    void ThrowPluginError(string message);
}

public enum TelsarenAsyncConcurrency
{
    SerialPerInstance,
    Concurrent,
}

public enum TelsarenEventCoalescing
{
    None,
    Latest,
}

/// <summary>
/// Used by RegisterEvent. The binder gets the object and a raise delegate and returns an
/// IDisposable for the binding it made.
/// </summary>
public delegate IDisposable TelsarenEventBinder(
    object instance,
    TelsarenNotificationRaise raise);

/// <summary>
/// params object[] lets one delegate raise an event with any number of arguments, while the typed
/// TelsarenNotification delegates below cover zero to four.
/// </summary>
public delegate void TelsarenNotificationRaise(params object[] arguments);

public delegate void TelsarenNotification();

public delegate void TelsarenNotification<T1>(T1 argument1);

public delegate void TelsarenNotification<T1, T2>(
    T1 argument1,
    T2 argument2);

public delegate void TelsarenNotification<T1, T2, T3>(
    T1 argument1,
    T2 argument2,
    T3 argument3);

public delegate void TelsarenNotification<T1, T2, T3, T4>(
    T1 argument1,
    T2 argument2,
    T3 argument3,
    T4 argument4);

/// <summary>
/// Pixels passed as a raw pointer with their length in bytes instead of as a span.
/// </summary>
public delegate void TelsarenPinnedPixels(
    IntPtr pointer,
    int byteLength);

public enum TelsarenRowOrder
{
    TopDown,
    BottomUp,
}

public enum TelsarenColourSpace
{
    Unspecified,
    Srgb,
    LinearRgb,
}

public enum TelsarenAlphaMode
{
    Opaque,
    Straight,
    Premultiplied,
}

/// <summary>
/// Each value equals its channel count, so a cast gives channels per pixel: Rgba gives 4 and Grey
/// gives 1.
/// </summary>
public enum TelsarenPixelChannels
{
    Grey = 1,
    Rgb = 3,
    Rgba = 4,
}

public delegate void TelsarenReadPixels(ReadOnlySpan<byte> pixels);

/// <summary>
/// Write access uses Span&lt;byte&gt;, while TelsarenReadPixels above gets only a
/// ReadOnlySpan&lt;byte&gt;.
/// </summary>
public delegate void TelsarenWritePixels(Span<byte> pixels);
