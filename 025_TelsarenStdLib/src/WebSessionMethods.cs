/*
 * Exposes the host's logical Web session to scripts by registering native properties and methods
 * on WebApplication, WebPage and WebSession. Each WebSession member reaches the session through
 * RequireContext, which raises a RuntimeError when the VM has no session context; the
 * remembered-login members also require that context to implement IWebRememberedLoginContext. The
 * Require* helpers check every script argument for type, trimming and length before any session
 * method is called, so a rejected argument leaves the session unchanged. RememberLogin is the one
 * asynchronous member: it starts the save, returns a native operation task to the script and later
 * posts the Boolean outcome into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class WebSessionMethods
{
    /// <summary>
    /// Binds each script member to a lambda that receives the VM and the argument array, where a[0]
    /// is the receiver and script arguments start at a[1].
    /// </summary>
    public static void Register(VM.VM vm)
    {
        vm.RegisterNativeProperty("WebApplication", "Session", (v,_) => v.GetWebSessionForHost());
        vm.RegisterNativeProperty("WebApplication", "SessionEndedMessage",
            (v,_) => Value.Str(v.GetWebSessionEndedMessage()));
        // The setter accepts only a String of at most 512 characters, reusing the display-name
        // cap, and returns the assigned value as the result of the assignment.
        vm.RegisterNativePropertySetter("WebApplication", "SessionEndedMessage", (v,a) =>
        {
            var value=a[1]; if(!value.IsString) throw new RuntimeError("WebApplication.SessionEndedMessage requires a String value.",SourceLocation.None,ErrorCategory.TypeMismatch);
            if(value.AsString.Length>MaximumDisplayNameLength) throw new RuntimeError($"WebApplication.SessionEndedMessage cannot exceed {MaximumDisplayNameLength} characters.",SourceLocation.None,ErrorCategory.InvalidArgument);
            v.SetWebSessionEndedMessage(value.AsString); return value; });
        vm.RegisterNativeProperty("WebPage", "Application", (v,_) => v.GetWebApplicationForHost());
        vm.RegisterNativeProperty("WebPage", "Session", (v,_) => v.GetWebSessionForHost());
        vm.RegisterNativeProperty("WebSession", "Identifier", (v,_) => Value.Str(RequireContext(v).Identifier));
        vm.RegisterNativeProperty("WebSession", "IsConnected", (v,_) => Value.Bool(RequireContext(v).IsConnected));
        vm.RegisterNativeProperty("WebSession", "IsAuthenticated", (v,_) => Value.Bool(RequireContext(v).IsAuthenticated));
        vm.RegisterNativeProperty("WebSession", "UserIdentifier", (v,_) => Value.Str(RequireContext(v).UserIdentifier));
        vm.RegisterNativeProperty("WebSession", "DisplayName", (v,_) => Value.Str(RequireContext(v).DisplayName));
        // Roles are copied into a new script array on each read, so a script changing that array
        // does not change the session's roles.
        vm.RegisterNativeProperty("WebSession", "Roles", (v,_) => v.CreateArray(RequireContext(v).Roles.Select(Value.Str).ToList()));
        vm.RegisterNativeProperty("WebSession", "RememberedUserIdentifier", (v,_) => Value.Str(RequireRememberedContext(v).RememberedUserIdentifier));
        // a[1] is the lifetime and a[2] the account version, which is trimmed and held to the
        // user-identifier cap of 256. The script awaits the save as a Task of Boolean.
        vm.RegisterNativeMethod("WebSession","RememberLogin",2,(v,a) =>
        {
            // RememberLogin is invoked before the native operation is begun, so a bad lifetime, a
            // bad account version or a host without remembered-login support throws straight to
            // the script and no operation is created.
            var saving=RequireRememberedContext(v).RememberLogin(DurationBackend.ToTimeSpan(a[1],"WebSession.RememberLogin"),
                RequireBoundedNonEmptyString(a[2],"accountVersion",MaximumUserIdentifierLength));
            var operation=v.NativeExecution.BeginNativeOperation();
            // The returned task is discarded because CompleteRememberLoginAsync catches every
            // exception itself and always posts a result.
            _=CompleteRememberLoginAsync(saving,operation);
            return operation.BorrowedTask;
        });
        // The account version is trimmed and must be non-empty, while the display name is neither
        // trimmed nor required to be non-empty; roles follow the same rules as in Authenticate.
        vm.RegisterNativeMethod("WebSession","RestoreRememberedLogin",3,(v,a) =>
            Value.Bool(RequireRememberedContext(v).RestoreRememberedLogin(
                RequireBoundedNonEmptyString(a[1],"accountVersion",MaximumUserIdentifierLength),
                RequireBoundedString(a[2],"displayName",MaximumDisplayNameLength), RequireStringArray(a[3],"roles"))));
        vm.RegisterNativeMethod("WebSession","RevokeRememberedLogins",1,(v,a) =>
        { RequireRememberedContext(v).RevokeRememberedLogins(RequireBoundedNonEmptyString(a[1],"userIdentifier",MaximumUserIdentifierLength)); return Value.NothingValue; });
        vm.RegisterNativeProperty("WebSession", "InitialQueryString", (v,_) => Value.Str(RequireContext(v).InitialQueryString));
        // Matching on the parameter name is ordinal and case-sensitive, and a missing name yields
        // an empty string, the same result as a name present with an empty value.
        vm.RegisterNativeMethod("WebSession", "InitialQueryParameter", 1, (v,a) => Value.Str(FirstInitialQueryValue(RequireContext(v), RequireQueryName(a[1], "InitialQueryParameter"))));
        // For a name that repeats in the query, values come back in the order InitialQueryValues
        // enumerates them; an absent name gives an empty array.
        vm.RegisterNativeMethod("WebSession", "InitialQueryParameters", 1, (v,a) =>
        {
            var name=RequireQueryName(a[1], "InitialQueryParameters");
            return v.CreateArray(AllInitialQueryValues(RequireContext(v), name).Select(Value.Str).ToList()); });
        // The two-argument overload authenticates with an empty role list. Because the identifier
        // is trimmed, "  alice  " is stored as "alice".
        vm.RegisterNativeMethod("WebSession", "Authenticate", 2, (v,a) =>
        {
            var id=RequireBoundedNonEmptyString(a[1],"userIdentifier",MaximumUserIdentifierLength);
            var name=RequireBoundedString(a[2],"displayName",MaximumDisplayNameLength);
            RequireContext(v).Authenticate(id,name,Array.Empty<string>()); return Value.NothingValue; });
        vm.RegisterNativeMethod("WebSession", "Authenticate", 3, (v,a) =>
        {
            var id=RequireBoundedNonEmptyString(a[1],"userIdentifier",MaximumUserIdentifierLength); var name=RequireBoundedString(a[2],"displayName",MaximumDisplayNameLength); var roles=RequireStringArray(a[3],"roles");
            RequireContext(v).Authenticate(id,name,roles); return Value.NothingValue; });
        vm.RegisterNativeMethod("WebSession", "SignOut", 0, (v,_) => { RequireContext(v).SignOut(); return Value.NothingValue; });
        // The role being tested is trimmed before the lookup, so " admin " is checked as "admin";
        // an empty or whitespace-only role is an error, not false.
        vm.RegisterNativeMethod("WebSession","HasRole",1,(v,a)=>Value.Bool(RequireContext(v).HasRole(RequireBoundedNonEmptyString(a[1],"role",MaximumRoleLength))));
        vm.RegisterNativeMethod("WebSession", "End", 0, (v,_) => { RequireContext(v).End(); return Value.NothingValue; });
    }
    /// <summary>
    /// Every WebSession member starts here, so a VM with no session context fails with this message
    /// instead of a null reference.
    /// </summary>
    private static IWebSessionContext RequireContext(VM.VM vm) => vm.WebSessionContext ?? throw new RuntimeError("No logical Web session is attached to this application.", SourceLocation.None, ErrorCategory.InvalidArgument);
    /// <summary>
    /// The as cast yields null for a context without remembered-login support, which turns into the
    /// second error; a missing context fails earlier with RequireContext's message.
    /// </summary>
    private static IWebRememberedLoginContext RequireRememberedContext(VM.VM vm) => RequireContext(vm) as IWebRememberedLoginContext ?? throw new RuntimeError("This Web host does not support remembered logins.",SourceLocation.None,ErrorCategory.InvalidArgument);
    private static async Task CompleteRememberLoginAsync(Task<bool> task,IExecutionNativeOperation operation)
    {
        // Any fault in the save, including a cancelled task, becomes a False result rather than a
        // script error. ConfigureAwait(false) lets the continuation run without returning to the
        // caller's context, so the result is handed back only through PostResult.
        try {bool saved=await task.ConfigureAwait(false);operation.PostResult(_=>Value.Bool(saved));}
        catch {operation.PostResult(_=>Value.False);}
    }
    private static string RequireQueryName(Value value, string member) => value.IsString ? value.AsString : throw new RuntimeError($"WebSession.{member} requires a String parameter name.", SourceLocation.None, ErrorCategory.TypeMismatch);
    /// <summary>
    /// FirstOrDefault returns a default pair when nothing matches; its null Value falls through to
    /// the empty string.
    /// </summary>
    private static string FirstInitialQueryValue(IWebSessionContext context, string name) => context.InitialQueryValues.FirstOrDefault(pair => pair.Key.Equals(name, StringComparison.Ordinal)).Value ?? "";
    private static IEnumerable<string> AllInitialQueryValues(IWebSessionContext context, string name) => context.InitialQueryValues.Where(pair => pair.Key.Equals(name, StringComparison.Ordinal)).Select(pair => pair.Value);

    private static string RequireString(Value value,string name)=>value.IsString?value.AsString:throw new RuntimeError($"WebSession.{name} requires a String value.",SourceLocation.None,ErrorCategory.TypeMismatch);
    /// <summary>
    /// The trimmed text is both what gets checked and what gets returned, so callers always see the
    /// value without surrounding whitespace.
    /// </summary>
    private static string RequireNonEmptyString(Value value,string name){var text=RequireString(value,name).Trim();if(text.Length==0)throw new RuntimeError($"WebSession.{name} cannot be empty.",SourceLocation.None,ErrorCategory.InvalidArgument);return text;}
    private static string RequireBoundedString(Value value,string name,int maximumLength){var text=RequireString(value,name);if(text.Length>maximumLength)throw new RuntimeError($"WebSession.{name} cannot exceed {maximumLength} characters.",SourceLocation.None,ErrorCategory.InvalidArgument);return text;}
    /// <summary>
    /// The length cap is applied after trimming: a 300-character argument made of 250 characters
    /// plus 50 spaces of padding passes the 256 limit.
    /// </summary>
    private static string RequireBoundedNonEmptyString(Value value,string name,int maximumLength){var text=RequireNonEmptyString(value,name);if(text.Length>maximumLength)throw new RuntimeError($"WebSession.{name} cannot exceed {maximumLength} characters.",SourceLocation.None,ErrorCategory.InvalidArgument);return text;}
    private static string[] RequireStringArray(Value value,string name)
    {
        if(!value.IsArray)throw new RuntimeError($"WebSession.{name} requires an Array of Strings.",SourceLocation.None,ErrorCategory.TypeMismatch);
        // The element count is checked before any element is examined. A 65-element array is
        // rejected outright, while a 64-element array can still fail on a single empty or overlong
        // role.
        if(value.AsArray.Count>MaximumRoleCount)throw new RuntimeError($"WebSession.{name} cannot contain more than {MaximumRoleCount} roles.",SourceLocation.None,ErrorCategory.InvalidArgument);
        var roles=new List<string>(value.AsArray.Count);
        // Element errors reuse the argument name, so an empty entry reports "WebSession.roles
        // cannot be empty." Every stored role is trimmed and at most 128 characters long.
        foreach(var item in value.AsArray)roles.Add(RequireBoundedNonEmptyString(item,name,MaximumRoleLength));
        return roles.ToArray();
    }
    private const int MaximumUserIdentifierLength=256,MaximumDisplayNameLength=512,MaximumRoleCount=64,MaximumRoleLength=128;
}
