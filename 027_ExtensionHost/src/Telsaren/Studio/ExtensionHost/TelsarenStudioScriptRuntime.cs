/*
 * Creates one script class for each type in the Studio Scripting API and registers a native for
 * each member, where each native reads the Studio state attached to its script object and forwards
 * the call to Studio through the ExtensionHostClient. The local helpers Make and Many wrap
 * Automation snapshots in new script instances and record their state in the States weak table.
 * Shared, SharedMethod, Property, Method and Constructor register natives and also record a
 * "Type.Member" key for each binding. Once everything is registered, the validator checks the full
 * key list, so every binding has to be registered inside Register before that final call. Wrapped
 * objects usually also carry the solution snapshot they came from, whose revision numbers are
 * later passed back to Studio with edits.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Automation.Scripting;
using Telsaren.VM;

namespace Telsaren.Studio.ExtensionHost;

/// <summary>
/// Binds the Studio Scripting API (StudioScriptApiDefinition) to the VM: every member becomes a
/// native that asks Studio through the ExtensionHostClient. Script objects keep their Studio state
/// beside them in a weak table, never in a script-visible field.
/// </summary>
internal static class TelsarenStudioScriptRuntime
{
    /// <summary>
    /// Maps each script instance to its Studio runtime state object; State&lt;T&gt; reads the entry
    /// back and checks its concrete type.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, object> States = new();

    public static void Register(VM.VM vm, ExtensionHostClient client)
    {
        // Classes are looked up case-insensitively, so the later Make calls and base-type lookups
        // ignore differences in name casing.
        var classes = new Dictionary<string, TelsarenClass>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in StudioScriptApiDefinition.Types)
        {
            // Module types are marked both module and abstract, so they can be reached only
            // through their shared members and are never instantiated.
            var klass = new TelsarenClass(type.Name)
            {
                IsModule = type.Kind == StudioScriptApiTypeKind.Module,
                IsAbstract = type.Kind == StudioScriptApiTypeKind.Module,
            };
            // Exception types derive from the script's exception classes, so a Catch of the base
            // type also catches the Studio's failures.
            if (type.BaseTypeName is { } baseName &&
                (classes.TryGetValue(baseName, out var parent) ||
                 vm.TryGetGlobal(baseName, out var global) && global.IsClass && (parent = global.AsClass) is not null ||
                 vm.TryGetGlobal("RuntimeException", out global) && global.IsClass && (parent = global.AsClass) is not null))
            {
                // The parent is taken from an earlier API type first, then a VM global class with
                // that name, and otherwise RuntimeException, so a base type listed later in Types
                // falls through to the other two lookups.
                klass.InheritFrom(parent);
            }
            vm.RegisterBuiltInClass(klass);
            classes[type.Name] = klass;
        }

        // Collects a "Type.Member" key for every binding that the helpers register; the validator
        // checks the finished list at the end of Register.
        var keys = new List<string>();
        // Builds a new instance of the named API class and attaches the state object to it; no
        // fields are set on the instance.
        Value Make(string type, object state)
        {
            var instance = new TelsarenInstance(classes[type]);
            States.AddOrUpdate(instance, state);
            return Value.Obj(instance);
        }
        // A default ImmutableArray, which cannot be enumerated, is treated as empty, so a missing
        // list becomes an empty script array.
        Value Many<T>(ImmutableArray<T> items, Func<T, Value> make)
        {
            var array = new TelsarenArray();
            foreach (var item in items.IsDefault ? [] : items) array.Add(make(item));
            return Value.Array(array);
        }
        void Shared(string type, string name, NativeFn getter) { vm.RegisterNativeSharedProperty(type, name, getter); keys.Add(type + "." + name); }
        // Registers the same body for every arity from arity to arity + optional and records a
        // single key; the body checks args.Length to tell which optional arguments were passed.
        void SharedMethod(string type, string name, int arity, NativeFn body, int optional = 0)
        {
            for (var count = arity; count <= arity + optional; count++) vm.RegisterNativeSharedMethod(type, name, count, body);
            keys.Add(type + "." + name);
        }
        void Property(string type, string name, NativeFn getter) { vm.RegisterNativeProperty(type, name, getter); keys.Add(type + "." + name); }
        void Method(string type, string name, int arity, NativeFn body, int optional = 0)
        {
            for (var count = arity; count <= arity + optional; count++) vm.RegisterNativeMethod(type, name, count, body);
            keys.Add(type + "." + name);
        }
        // The state is built from the constructor arguments and attached to the receiver in
        // args[0], which the native then returns; the key is recorded as "Type.New".
        void Constructor(string type, int arity, Func<ReadOnlySpan<Value>, object> state)
        {
            vm.RegisterNativeMethod(type, "Constructor", arity, (_, args) =>
            {
                States.AddOrUpdate(args[0].AsObject, state(args));
                return args[0];
            });
            keys.Add(type + ".New");
        }

        // Each wrapper keeps the solution snapshot it was read from, so its members can later pass
        // that snapshot's revision back to Studio.
        Value Solution(AutomationSolutionSnapshot solution) => Make("ISolution", new StudioSolutionRuntimeState(solution));
        Value Project(AutomationProjectSnapshot project, AutomationSolutionSnapshot solution) => Make("Project", new StudioProjectRuntimeState(project, solution));
        Value Document(AutomationDocumentSnapshot document, AutomationSolutionSnapshot solution) => Make("SourceDocument", new StudioDocumentRuntimeState(document, solution));
        Value Range(AutomationTextRange range) => Make("TextRange", new StudioTextRangeRuntimeState(range));
        Value Diagnostics(ImmutableArray<AutomationDiagnostic> diagnostics, AutomationSolutionSnapshot solution) =>
            Many(diagnostics, diagnostic => Make("Diagnostic", new StudioDiagnosticRuntimeState(diagnostic, solution)));
        // Asks the client for a fresh snapshot on every call, for values that must reflect the
        // latest solution.
        AutomationSolutionSnapshot CurrentSolution() => client.GetSolutionSnapshot().Solution;

        // Studio
        Shared("Studio", "ProductVersion", (_, _) => Value.Str(client.GetStudioInfo().ProductVersion));
        // Returns Nothing when the client has no solution snapshot to give.
        Shared("Studio", "Solution", (_, _) => client.TryGetSolutionSnapshot() is { } snapshot ? Solution(snapshot.Solution) : Value.NothingValue);
        Shared("Studio", "ActiveProject", (_, _) =>
            client.GetActiveProject().Project is { } project ? Project(project, CurrentSolution()) : Value.NothingValue);
        Shared("Studio", "Editor", (_, _) =>
            Make("EditorContext", new StudioEditorContextRuntimeState(client.GetEditorContext().Context, CurrentSolution())));
        Shared("Studio", "IsRunning", (_, _) => Value.Bool(client.GetRunState().IsRunning));
        Shared("Studio", "CanSaveSolution", (_, _) => Value.Bool(client.GetSolutionSaveState().CanSaveSolution));
        SharedMethod("Studio", "SaveSolution", 0, (_, _) => { client.SaveSolution(); return Value.NothingValue; });
        SharedMethod("Studio", "StartRun", 0, (_, _) => { client.StartRun(); return Value.NothingValue; });
        SharedMethod("Studio", "StopRun", 0, (_, _) => { client.StopRun(); return Value.NothingValue; });
        SharedMethod("Studio", "AppendOutput", 1, (_, args) => { client.AppendOutput(args[0].AsString); return Value.NothingValue; });
        SharedMethod("Studio", "ClearOutput", 0, (_, _) => { client.ClearOutput(); return Value.NothingValue; });
        // The optional second argument is parsed as a severity name, ignoring case, so the strings
        // exposed by NotificationSeverity round-trip; an unknown name makes Enum.Parse throw an
        // ArgumentException.
        SharedMethod("Studio", "ShowNotification", 1, (_, args) =>
        {
            var severity = args.Length > 1 && args[1].IsString
                ? Enum.Parse<AutomationNotificationSeverity>(args[1].AsString, ignoreCase: true)
                : AutomationNotificationSeverity.Information;
            client.ShowNotification(args[0].AsString, severity);
            return Value.NothingValue;
        }, optional: 1);
        // Returns Nothing when the client gives no line back.
        SharedMethod("Studio", "ReadInputLine", 0, (_, _) => client.ReadInputLine() is { } line ? Value.Str(line) : Value.NothingValue);

        // ISolution
        Property("ISolution", "Name", (_, args) => Value.Str(State<StudioSolutionRuntimeState>(args).Snapshot.Name));
        Property("ISolution", "Revision", (_, args) => Value.Int(State<StudioSolutionRuntimeState>(args).Snapshot.SolutionRevision));
        Property("ISolution", "Projects", (_, args) =>
        {
            var solution = State<StudioSolutionRuntimeState>(args).Snapshot;
            return Many(solution.Projects, project => Project(project, solution));
        });
        Property("ISolution", "Documents", (_, args) =>
        {
            var solution = State<StudioSolutionRuntimeState>(args).Snapshot;
            return Many(solution.SharedDocuments, document => Document(document, solution));
        });
        // The first argument must be a SourceContainer wrapper, and its recorded revision is sent
        // as the expected solution revision; the optional fifth argument is passed as null when
        // absent.
        Method("ISolution", "CreateSource", 4, (_, args) =>
        {
            var container = State<StudioSourceContainerRuntimeState>(args[1]);
            var created = client.CreateSource(new SourceCreateParameters(
                container.Container,
                Enum.Parse<AutomationSourceKind>(args[2].AsString, ignoreCase: true),
                args[3].AsString,
                args[4].AsString,
                container.ExpectedSolutionRevision,
                args.Length > 5 ? args[5].AsString : null));
            // The new document is wrapped with a freshly fetched solution, because the snapshot
            // stored in the container predates the creation.
            return Document(created.Document, CurrentSolution());
        }, optional: 1);

        // Project
        Property("Project", "Id", (_, args) => Value.Str(State<StudioProjectRuntimeState>(args).Snapshot.Id));
        Property("Project", "Name", (_, args) => Value.Str(State<StudioProjectRuntimeState>(args).Snapshot.Name));
        Property("Project", "Documents", (_, args) =>
        {
            var state = State<StudioProjectRuntimeState>(args);
            return Many(state.Snapshot.Documents, document => Document(document, state.Solution));
        });
        Property("Project", "SourceContainer", (_, args) =>
        {
            var state = State<StudioProjectRuntimeState>(args);
            // The container's revision is taken from the project's solution snapshot, which is the
            // one CreateSource later sends as the expected revision.
            return Make("SourceContainer", new StudioSourceContainerRuntimeState(
                new AutomationSourceContainer(AutomationSourceScope.Project, state.Snapshot.Id, "", null),
                state.Solution.SolutionRevision));
        });
        Method("Project", "Compile", 0, (_, args) =>
        {
            var state = State<StudioProjectRuntimeState>(args);
            // The compile result is paired with the project's stored solution snapshot, which its
            // diagnostics are wrapped with later.
            return Make("CompileResult", new StudioCompileResultRuntimeState(client.CompileProject(state.Snapshot.Id), state.Solution));
        });
        Method("Project", "Diagnostics", 0, (_, args) =>
        {
            var state = State<StudioProjectRuntimeState>(args);
            return Diagnostics(client.ListDiagnostics(state.Snapshot.Id).Diagnostics, state.Solution);
        });

        // SourceDocument
        Property("SourceDocument", "Id", (_, args) => Value.Str(State<StudioDocumentRuntimeState>(args).Snapshot.Id));
        Property("SourceDocument", "Name", (_, args) => Value.Str(State<StudioDocumentRuntimeState>(args).Snapshot.Name));
        Property("SourceDocument", "Kind", (_, args) => Value.Str(State<StudioDocumentRuntimeState>(args).Snapshot.Kind.ToString()));
        Property("SourceDocument", "Folder", (_, args) => Value.Str(State<StudioDocumentRuntimeState>(args).Snapshot.Folder));
        Property("SourceDocument", "Version", (_, args) => Value.Int(State<StudioDocumentRuntimeState>(args).Snapshot.DocumentVersion));
        // Text is fetched from Studio on every read instead of being taken from the snapshot, so
        // it shows the document's current content.
        Property("SourceDocument", "Text", (_, args) => Value.Str(client.GetDocumentText(State<StudioDocumentRuntimeState>(args).Snapshot.Id).Text));
        vm.RegisterNativePropertySetter("SourceDocument", "Text", (_, args) =>
        {
            var document = State<StudioDocumentRuntimeState>(args).Snapshot;
            // The snapshot's DocumentVersion is sent with the new text; the wrapper keeps that
            // version, since the state is not refreshed after the write.
            client.ReplaceDocumentText(document.Id, document.DocumentVersion, args[1].AsString);
            return Value.NothingValue;
        });
        Method("SourceDocument", "ApplyEdits", 1, (_, args) =>
        {
            var document = State<StudioDocumentRuntimeState>(args).Snapshot;
            // Each array element must be a TextEdit wrapper; any other value makes State<T> throw
            // before any edit is sent.
            var edits = args[1].AsArray.Select(edit => State<StudioTextEditRuntimeState>(edit).Edit).ToImmutableArray();
            client.ApplyDocumentEdits(document.Id, document.DocumentVersion, edits);
            return Value.NothingValue;
        });
        Method("SourceDocument", "Rename", 1, (_, args) =>
        {
            var state = State<StudioDocumentRuntimeState>(args);
            client.RenameSource(new SourceRenameParameters(state.Snapshot.Id, args[1].AsString, state.Solution.SolutionRevision));
            return Value.NothingValue;
        });
        Method("SourceDocument", "MoveTo", 1, (_, args) =>
        {
            var state = State<StudioDocumentRuntimeState>(args);
            // The target is read as document state, so the argument must be a SourceDocument
            // wrapper, whose Id is sent as the new parent.
            var parent = State<StudioDocumentRuntimeState>(args[1]).Snapshot;
            client.MoveSource(new SourceMoveParameters(state.Snapshot.Id, parent.Id, state.Solution.SolutionRevision));
            return Value.NothingValue;
        });
        Method("SourceDocument", "Open", 0, (_, args) =>
        {
            // An absent or Nothing argument sends a null range, so the document is opened without
            // revealing a range.
            var reveal = args.Length > 1 && !args[1].IsNothing ? State<StudioTextRangeRuntimeState>(args[1]).Range : null;
            client.OpenDocument(State<StudioDocumentRuntimeState>(args).Snapshot.Id, reveal);
            return Value.NothingValue;
        }, optional: 1);

        // SourceContainer
        Property("SourceContainer", "Folder", (_, args) => Value.Str(State<StudioSourceContainerRuntimeState>(args).Container.Folder));

        // EditorContext
        AutomationDocumentSnapshot? EditorDocument(StudioEditorContextRuntimeState state) =>
            state.Solution.SharedDocuments.Concat(state.Solution.Projects.SelectMany(project => project.Documents))
                .FirstOrDefault(document => document.Id == state.Context.DocumentId);
        Property("EditorContext", "Document", (_, args) =>
        {
            var state = State<StudioEditorContextRuntimeState>(args);
            return EditorDocument(state) is { } document ? Document(document, state.Solution) : Value.NothingValue;
        });
        Property("EditorContext", "CaretOffset", (_, args) =>
            State<StudioEditorContextRuntimeState>(args).Context.CaretOffset is { } caret ? Value.Int(caret) : Value.NothingValue);
        Property("EditorContext", "Selection", (_, args) => Range(State<StudioEditorContextRuntimeState>(args).Context.Selection));
        Property("EditorContext", "SelectedMember", (_, args) =>
            State<StudioEditorContextRuntimeState>(args).Context.SelectedMember is { } member
                ? Make("SelectedMember", new StudioSelectedMemberRuntimeState(member))
                : Value.NothingValue);
        Method("EditorContext", "ReplaceSelection", 1, (_, args) =>
        {
            var state = State<StudioEditorContextRuntimeState>(args);
            // When the editor's document is missing from the snapshot, version 0 is sent.
            client.ReplaceEditorSelection(state.Context.DocumentId, EditorDocument(state)?.DocumentVersion ?? 0, state.Context.Selection, args[1].AsString);
            return Value.NothingValue;
        });
        Method("EditorContext", "InsertText", 1, (_, args) =>
        {
            var state = State<StudioEditorContextRuntimeState>(args);
            // Text is inserted at the caret offset, or at the selection start when the context has
            // no caret.
            client.InsertEditorText(state.Context.DocumentId, EditorDocument(state)?.DocumentVersion ?? 0,
                state.Context.CaretOffset ?? state.Context.Selection.Start, args[1].AsString);
            return Value.NothingValue;
        });

        // SelectedMember and Parameter
        Property("SelectedMember", "Name", (_, args) => Value.Str(State<StudioSelectedMemberRuntimeState>(args).Member.Name));
        Property("SelectedMember", "Kind", (_, args) => Value.Str(State<StudioSelectedMemberRuntimeState>(args).Member.Kind));
        Property("SelectedMember", "Range", (_, args) => Range(State<StudioSelectedMemberRuntimeState>(args).Member.Range));
        Property("SelectedMember", "Parameters", (_, args) =>
            Many(State<StudioSelectedMemberRuntimeState>(args).Member.Parameters, parameter => Make("Parameter", new StudioParameterRuntimeState(parameter))));
        Property("SelectedMember", "ReturnType", (_, args) => Value.Str(State<StudioSelectedMemberRuntimeState>(args).Member.ReturnType));
        Property("Parameter", "Name", (_, args) => Value.Str(State<StudioParameterRuntimeState>(args).Parameter.Name));
        Property("Parameter", "Type", (_, args) => Value.Str(State<StudioParameterRuntimeState>(args).Parameter.Type));

        // TextRange and TextEdit, the two types a script constructs
        Constructor("TextRange", 2, args => new StudioTextRangeRuntimeState(new AutomationTextRange((int)args[1].AsIntegral, (int)args[2].AsIntegral)));
        Property("TextRange", "Start", (_, args) => Value.Int(State<StudioTextRangeRuntimeState>(args).Range.Start));
        Property("TextRange", "Length", (_, args) => Value.Int(State<StudioTextRangeRuntimeState>(args).Range.Length));
        Constructor("TextEdit", 3, args => new StudioTextEditRuntimeState(new AutomationTextEdit((int)args[1].AsIntegral, (int)args[2].AsIntegral, args[3].AsString)));
        Property("TextEdit", "Start", (_, args) => Value.Int(State<StudioTextEditRuntimeState>(args).Edit.Start));
        Property("TextEdit", "Length", (_, args) => Value.Int(State<StudioTextEditRuntimeState>(args).Edit.Length));
        Property("TextEdit", "NewText", (_, args) => Value.Str(State<StudioTextEditRuntimeState>(args).Edit.NewText));

        // Diagnostic and CompileResult
        Property("Diagnostic", "Message", (_, args) => Value.Str(State<StudioDiagnosticRuntimeState>(args).Diagnostic.Message));
        Property("Diagnostic", "Code", (_, args) => Value.Str(State<StudioDiagnosticRuntimeState>(args).Diagnostic.Code));
        Property("Diagnostic", "Severity", (_, args) => Value.Str(State<StudioDiagnosticRuntimeState>(args).Diagnostic.Severity.ToString()));
        Property("Diagnostic", "Range", (_, args) => Range(State<StudioDiagnosticRuntimeState>(args).Diagnostic.Range));
        Property("CompileResult", "Succeeded", (_, args) => Value.Bool(State<StudioCompileResultRuntimeState>(args).Result.Succeeded));
        Property("CompileResult", "Diagnostics", (_, args) =>
        {
            var state = State<StudioCompileResultRuntimeState>(args);
            return Diagnostics(state.Result.Diagnostics, state.Solution);
        });

        // NotificationSeverity values travel as their names, which ShowNotification reads back.
        foreach (var severity in Enum.GetNames<AutomationNotificationSeverity>())
            Shared("NotificationSeverity", severity, (_, _) => Value.Str(severity));

        // Runs only after all bindings are registered, receiving every recorded key.
        StudioScriptApiRuntimeBindingValidator.EnsureValid(keys);
    }

    /// <summary>
    /// Instance natives get their receiver in args[0].
    /// </summary>
    private static T State<T>(ReadOnlySpan<Value> args) => State<T>(args[0]);

    /// <summary>
    /// The error names the expected type by stripping six leading and twelve trailing characters
    /// from the class name: StudioDocumentRuntimeState becomes "Document".
    /// </summary>
    private static T State<T>(Value value) =>
        value.IsObject && States.TryGetValue(value.AsObject, out var state) && state is T typed
            ? typed
            : throw new RuntimeError($"The value is not a Studio {typeof(T).Name[6..^12]}.");
}
