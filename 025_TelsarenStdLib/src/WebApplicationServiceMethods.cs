/*
 * Registers four native WebApplication methods on the VM: Subscribe, Unsubscribe, Publish and
 * ScheduleMessage. Each handler reads its arguments from args[1] onward and checks topic and
 * payload before any call reaches the VM's IWebApplicationServices. Invalid input raises a
 * RuntimeError before the service is used.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class WebApplicationServiceMethods
{
    public static void Register(VM.VM vm)
    {
        vm.RegisterNativeMethod("WebApplication", "Subscribe", 1, (v, args) =>
            Value.Bool(RequireServices(v).Subscribe(RequireTopic(args[1]))));
        vm.RegisterNativeMethod("WebApplication", "Unsubscribe", 1, (v, args) =>
        {
            RequireServices(v).Unsubscribe(RequireTopic(args[1]));
            // Unsubscribe reports no result, unlike Subscribe, which passes on the service's bool.
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("WebApplication", "Publish", 2, (v, args) =>
            Value.Int(RequireServices(v).Publish(RequireTopic(args[1]), RequirePayload(args[2]))));
        vm.RegisterNativeMethod("WebApplication", "ScheduleMessage", 3, (v, args) =>
        {
            // The delay is converted with bounds 0 to int.MaxValue before the topic and payload
            // are checked.
            var delay = DurationBackend.ToTimerTimeSpan(args[3], "WebApplication.ScheduleMessage", false, 0, int.MaxValue);
            return Value.Bool(RequireServices(v).ScheduleMessage(
                RequireTopic(args[1]), RequirePayload(args[2]), delay));
        });
    }

    /// <summary>
    /// Throws an IO-category error when the VM has no web application services attached.
    /// </summary>
    private static IWebApplicationServices RequireServices(VM.VM vm) =>
        vm.WebApplicationServices ?? throw new RuntimeError(
            "Web application process services are unavailable.", SourceLocation.None, ErrorCategory.IO);

    private static string RequireTopic(Value value)
    {
        if (!value.IsString)
            throw TypeError("topic");
        // Trimming happens before the length check, so "  news  " passes as "news" and a
        // whitespace-only topic becomes empty and is rejected.
        var topic = value.AsString.Trim();
        if (topic.Length is 0 or > 128)
            throw new RuntimeError("A Web application message topic must contain 1 to 128 characters.",
                SourceLocation.None, ErrorCategory.IO);
        return topic;
    }

    private static string RequirePayload(Value value)
    {
        if (!value.IsString)
            throw TypeError("payload");
        // The limit counts UTF-8 bytes, not characters: 40,000 two-byte characters make 80,000
        // bytes and are rejected. The payload is returned untrimmed.
        if (System.Text.Encoding.UTF8.GetByteCount(value.AsString) > 65536)
            throw new RuntimeError("A Web application message payload cannot exceed 64 KiB of UTF-8 data.",
                SourceLocation.None, ErrorCategory.IO);
        return value.AsString;
    }

    /// <summary>
    /// The name goes into the message, so "topic" gives "WebApplication.topic requires a String
    /// value."
    /// </summary>
    private static RuntimeError TypeError(string name) =>
        new($"WebApplication.{name} requires a String value.", SourceLocation.None, ErrorCategory.TypeMismatch);
}
