/*
 * Walks a bound programme to find which native library types, exception types and reflection info
 * types it uses, and whether it calls reflection-style functions. The result is a
 * CompiledLibraryRequirements. Detect feeds names, value types, expressions and statements from
 * globals, classes, enums, plugin types and methods into one Visitor. The Visitor keeps a single
 * reference-identity visited set across all node kinds, so each node is examined once. It collects
 * matched names case-insensitively and raises a flag when reflection is seen. Any statement or
 * expression kind without a case here throws, so new bound node kinds need a traversal case.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace Telsaren.Compiler;

/// <summary>
/// Name lookups for the native runtime types. The sets compare ordinal-ignore-case;
/// IsDatabaseProvider matches exact case.
/// </summary>
public static class CompiledNativeCatalogue {
	/// <summary>
	/// Whole-name matches only: "timer" matches "Timer", but "Time" matches nothing.
	/// </summary>
	private static readonly FrozenSet<string> Types = FrozenSet.ToFrozenSet([
		"TestCase", "Assert", "Test", "Workers", "WorkerProject", "WorkerMessage", "WorkerPool", "WorkerJob", "WorkerPriority", "WorkerJobStatus", "Application", "System",
		"System.Architectures", "Key", "Timer", "NetworkError", "URL", "URLConnection", "HTTPResponse", "HTTPResponseHeaders", "MultipartFormData", "Maths", "Encoding",
		"EndOfLine", "Random", "CommandLineParser", "Vector2", "Matrix", "Locale", "TimeZone", "MemoryBlock", "Compression", "PathGrid", "Shell", "TCPClient",
		"TCPServer", "SocketError", "UDPSocket", "Datagram", "WebSocket", "SerialDevice", "SerialTransport", "SerialConnection", "SerialError", "SerialParity",
		"SerialStopBits", "SerialFlowControl", "SerialLineState", "JSONItem", "XMLNode", "HTMLDocument", "HTMLElement", "RegEx", "RegExMatch", "RegExGroup",
		"RegExOptions", "Crypto", "HashAlgorithm", "QRCode", "Barcode", "FileSystemItem", "Database", "SQLiteDatabase", "MySQLDatabase", "PostgreSQLDatabase",
		"PostgreSQLNotificationListener", "SQLServerDatabase", "ODBCDatabase", "RecordSet", "DatabaseColumn", "DatabaseColumnType", "DatabaseRow", "PreparedStatement",
		"LLM", "LLMClient", "LLMConversation", "LLMMessage", "LLMContentPart", "LLMRequestOptions", "LLMResponse", "LLMStreamEvent", "LLMToolDefinition", "LLMToolCall",
		"LLMToolResult", "LLMTool", "LLMUsage", "LLMCapabilities", "LLMCapability", "LLMMessageRole", "LLMContentKind", "LLMSupport", "LLMFinishReason",
		"LLMReasoningMode", "LLMReasoningEffort", "LLMToolChoice", "LLMErrorKind", "LLMStreamEventKind", "SpecialFolder", "Zip", "SevenZip", "Volume",
		"ZipCompression", "ZipCreateOptions", "ZipWriterOptions", "ZipEntryOptions", "ZipFolderOptions", "ZipExtractOptions", "ZipEntry", "ZipWriter",
		"SevenZipCompressionMethod", "SevenZipCreateOptions", "SevenZipWriterOptions", "SevenZipFolderOptions", "SevenZipExtractOptions", "SevenZipReadOptions",
		"SevenZipEntry", "SevenZipWriter", "BinaryStream", "TextStream", "BZip2Reader"
	], StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Not part of Types, so Contains returns false for these names; only IsWorkerException reports
	/// them.
	/// </summary>
	private static readonly FrozenSet<string> WorkerExceptions = FrozenSet.ToFrozenSet([
		"WorkerException", "WorkerConfigurationError", "WorkerQueueFullError", "WorkerStartError", "WorkerProtocolError", "WorkerCrashedError", "WorkerRemoteError",
		"WorkerCancelledError"
	], StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Every entry here also appears in Types; HasDefaultOnlyConstructor answers from this set
	/// alone.
	/// </summary>
	private static readonly FrozenSet<string> DefaultOnlyTypes = FrozenSet.ToFrozenSet([
		"WorkerJob", "Volume", "Datagram", "HTTPResponse", "HTTPResponseHeaders", "RegExMatch", "RegExGroup", "RecordSet", "DatabaseColumn", "PreparedStatement",
		"ZipCreateOptions", "ZipWriterOptions", "ZipEntryOptions", "ZipFolderOptions", "ZipExtractOptions", "SevenZipCreateOptions", "SevenZipWriterOptions",
		"SevenZipFolderOptions", "SevenZipExtractOptions", "SevenZipReadOptions"
	], StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Built-in value types that ImplementsInterface treats as satisfying "Comparable"; none of
	/// them is in Types.
	/// </summary>
	private static readonly FrozenSet<string> ComparableTypes = FrozenSet.ToFrozenSet([
		"Integer", "Integer32", "UInteger32", "Double", "Decimal", "String", "Currency", "Duration"
	], StringComparer.OrdinalIgnoreCase);

	public static bool IsWorkerException(string name) => WorkerExceptions.Contains(name);
	/// <summary>
	/// A null name returns false before the set is consulted.
	/// </summary>
	public static bool Contains(string name) => name is not null && Types.Contains(name);
	public static bool HasDefaultOnlyConstructor(string name) => DefaultOnlyTypes.Contains(name);
	/// <summary>
	/// Uses exact case-sensitive string patterns, so "sqlitedatabase" returns false even though the
	/// frozen sets would accept that spelling.
	/// </summary>
	public static bool IsDatabaseProvider(string name) => name is "SQLiteDatabase" or "MySQLDatabase" or "PostgreSQLDatabase" or "SQLServerDatabase" or "ODBCDatabase";
	/// <summary>
	/// The interface name is compared ignoring case, but the type name goes through case-sensitive
	/// IsDatabaseProvider for "Database". For example, ("MySQLDatabase", "database") gives true,
	/// but ("mysqldatabase", "Database") gives false.
	/// </summary>
	public static bool ImplementsInterface(string name, string interfaceName) => (interfaceName.Equals("Database", StringComparison.OrdinalIgnoreCase) && IsDatabaseProvider(name)) ||
		(interfaceName.Equals("Comparable", StringComparison.OrdinalIgnoreCase) && ComparableTypes.Contains(name));
}

public static class CompiledLibraryRequirementDetector {
	/// <summary>
	/// Visits every declaration site that can name a type, then returns the sorted names and the
	/// reflection flag, after calling Validate on the result. Cancellation throws
	/// OperationCanceledException from inside the Visitor.
	/// </summary>
	public static CompiledLibraryRequirements Detect(BoundProgramme programme, CancellationToken cancellation = default) {
		// One Visitor serves the whole programme, so a type or body reached from several places is
		// walked only once.
		Visitor visitor = new(cancellation);
		foreach (BoundSymbol global in programme.Globals) visitor.Type(global.Type);
		foreach (BoundClass declared in programme.Classes) {
			// Parent may be absent; Name ignores null or blank input, so no guard is needed here.
			visitor.Name(declared.Name); visitor.Name(declared.Parent); visitor.Type(declared.ParentType);
			foreach (string iface in declared.Interfaces) visitor.Name(iface);
			foreach (BoundField field in declared.Fields) { visitor.Type(field.Type); visitor.Expression(field.Default); }
			foreach (BoundProperty property in declared.Properties) visitor.Type(property.Type);
			foreach (BoundSharedData data in declared.SharedData) { visitor.Type(data.Type); visitor.Name(data.MetadataTypeName); }
		}
		// Only enums declared in source are scanned; the others are skipped.
		foreach (BoundEnum declared in programme.Enums.Where(type => type.IsSourceDeclaration)) visitor.Name(declared.Name);
		foreach (BoundPluginType declared in programme.PluginTypes) { visitor.Name(declared.Name); visitor.Name(declared.Parent); }
		foreach (BoundMethod method in programme.Methods) {
			visitor.Name(method.DeclaringType); visitor.Type(method.ReturnType); visitor.Name(method.MetadataReturnType);
			foreach (string parameter in method.MetadataParameterTypes) visitor.Name(parameter);
			// Captured variables are scanned alongside parameters because closures can carry
			// catalogue-typed values.
			foreach (BoundSymbol symbol in method.Parameters.Concat(method.Captures)) visitor.Type(symbol.Type);
			foreach (BoundExpression value in method.ParameterDefaults) visitor.Expression(value);
			visitor.Statement(method.Body);
		}
		// Sorting makes the name order independent of visit order. Because the set ignores case,
		// the first spelling added is the one kept.
		CompiledLibraryRequirements requirements = new([.. visitor.Names.Order(StringComparer.OrdinalIgnoreCase)], visitor.Reflects);
		requirements.Validate();
		return requirements;
	}

	/// <summary>
	/// The token is checked at the entry of Name, Statement and Expression, so long walks stop
	/// promptly when cancelled.
	/// </summary>
	private sealed class Visitor(CancellationToken cancellation) {
		/// <summary>
		/// Identity comparison, not value equality, decides whether a node was already seen. This
		/// also stops Type from recursing forever through a type graph that refers back to itself.
		/// </summary>
		private readonly HashSet<object> _visited = new(ReferenceEqualityComparer.Instance);
		internal HashSet<string> Names { get; } = new(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Only ever switched on by Reflection, never back off.
		/// </summary>
		internal bool Reflects;

		/// <summary>
		/// Splits the text into runs of letters, digits and underscores and tests each run on its
		/// own. For example, "Dictionary&lt;String, Timer&gt;" yields "Dictionary", "String" and
		/// "Timer", and only "Timer" is recorded. "System.Architectures" yields "System" and
		/// "Architectures", so "System" is recorded.
		/// </summary>
		internal void Name(string? name) {
			cancellation.ThrowIfCancellationRequested();
			if (string.IsNullOrWhiteSpace(name)) return;
			int start = -1;
			// Runs one index past the end so that a token ending the string is flushed by the else
			// branch.
			for (int index = 0; index <= name.Length; index++) {
				if (index < name.Length && (char.IsLetterOrDigit(name[index]) || name[index] == '_')) {
					if (start < 0) start = index;
				} else {
					if (start < 0) continue;
					string value = name[start..index];
					start = -1;
					// A built-in match contributes its canonical name; a catalogue-only match
					// keeps the spelling found in the source text.
					TypeSymbol? type = TypeSymbol.FromBuiltInName(value);
					// A token is recorded if it is in the catalogue, or if it is Exception, a
					// subtype of Exception, or one of the reflection info types.
					if (CompiledNativeCatalogue.Contains(value) ||
						(type is not null && (type.IsSubtypeOf(TypeSymbol.Exception) || type.Equals(TypeSymbol.Exception) || type.Name is "TypeInfo" or "MethodInfo" or "PropertyInfo" or "FieldInfo" or "ParameterInfo")))
						Names.Add(type?.Name ?? value);
				}
			}
		}

		/// <summary>
		/// Null or already seen types return at once. Otherwise the metadata name is scanned, then
		/// element, key and value types and every type argument are scanned recursively. For
		/// example, an array of Timer reaches "Timer" through ElementType.
		/// </summary>
		internal void Type(BoundValueType? type) {
			if (type is null || !_visited.Add(type)) return;
			Name(type.MetadataName); Type(type.ElementType); Type(type.KeyType); Type(type.ValueType);
			foreach (BoundValueType argument in type.TypeArguments) Type(argument);
		}

		private void Reflection(string name) {
			// Takes the text before the first '/' and upper-cases it. "Invoke/2" becomes "INVOKE"
			// and sets the flag, while a name with no '/' is used whole.
			string root = name.Split('/')[0].ToUpperInvariant();
			Reflects |= root is "HASMETHOD" or "HASPROPERTY" or "GETPROPERTY" or "SETPROPERTY" or "INVOKE";
		}

		/// <summary>
		/// There is no null guard here: a null statement reaches the default case and fails.
		/// Optional children are therefore checked before the call, as UnhandledFinally is.
		/// </summary>
		internal void Statement(BoundStatement statement) {
			cancellation.ThrowIfCancellationRequested();
			if (!_visited.Add(statement)) return;
			switch (statement) {
				case BoundBlock block: foreach (BoundStatement child in block.Statements) Statement(child); break;
				case BoundDeclare declare: Type(declare.Symbol.Type); Expression(declare.Initializer); break;
				case BoundActivateClass activate: Name(activate.ClassName); break;
				// These kinds carry no names, types or child nodes to scan.
				case BoundActivateMethod: case BoundBreakpoint: case BoundLoopJump: break;
				case BoundDeclareEvent declaration: Name(declaration.ClassName); break;
				case BoundBindEventHandler subscription: Name(subscription.ClassName); Name(subscription.EventOwner); break;
				case BoundEventSubscription subscription: Name(subscription.EventOwner); Expression(subscription.Receiver); Expression(subscription.Handler); break;
				case BoundRaiseEvent raise: Name(raise.EventOwner); Expression(raise.Receiver); Expressions(raise.Arguments); break;
				case BoundDeclareShared declaration: Name(declaration.ClassName); Type(declaration.Storage.Type); Name(declaration.Storage.MetadataTypeName); Expression(declaration.Initializer); break;
				case BoundActivateProperty activate: Name(activate.ClassName); Type(activate.Property.Type); if (activate.Field is not null) { Type(activate.Field.Type); Expression(activate.Field.Default); } break;
				case BoundEvaluate evaluate: Expression(evaluate.Expression); break;
				case BoundReturn @return: Expression(@return.Value); break;
				case BoundThrow throwing: Expression(throwing.Value); break;
				case BoundIf conditional: Expression(conditional.Condition); Statement(conditional.Then); Statement(conditional.Else); break;
				case BoundWhile loop: Expression(loop.Condition); Statement(loop.Body); break;
				case BoundDoLoop loop: Expression(loop.Condition); Statement(loop.Body); break;
				case BoundFor loop: Type(loop.Variable.Type); Expression(loop.Start); Expression(loop.End); Expression(loop.Step); Statement(loop.Body); break;
				case BoundForEach loop: Type(loop.Variable.Type); Expression(loop.Collection); Statement(loop.Body); break;
				// The catch TypeName is scanned so that catching an exception type records it.
				// Every finally variant the try node holds is walked.
				case BoundTry @try: Statement(@try.Body); Statement(@try.Finally); foreach (BoundCatch item in @try.Catches) { Type(item.Variable.Type); Name(item.TypeName); Statement(item.Body); } foreach (BoundBlock body in @try.CatchFinallyBodies) Statement(body); if (@try.UnhandledFinally is not null) Statement(@try.UnhandledFinally); foreach (BoundTransferFinally body in @try.TransferFinallyBodies) Statement(body.Body); break;
				// Throws rather than skipping, so an unhandled node kind cannot silently drop
				// requirements.
				default: throw new ArgumentException("Missing library requirement traversal for " + statement.GetType().Name + ".");
			}
		}

		private void Expressions(IEnumerable<BoundExpression> values) { foreach (BoundExpression value in values) Expression(value); }

		internal void Expression(BoundExpression? expression) {
			cancellation.ThrowIfCancellationRequested();
			// The expression's own result type is scanned before its kind-specific children.
			if (expression is null || !_visited.Add(expression)) return;
			Type(expression.Type);
			switch (expression) {
				// Leaf kinds: their result type, scanned above, is all they contribute.
				case BoundLiteral or BoundRead or BoundReceiver or BoundApplicationInstance or BoundCompoundRead or BoundCompoundResult: break;
				// Runtime type parameter names are skipped, so a type parameter spelled like a
				// catalogue name is not recorded.
				case BoundClassValue receiver: if (!receiver.IsRuntimeTypeParameter) Name(receiver.ClassName); break;
				case BoundClosure closure: foreach (BoundSymbol capture in closure.Captures) Type(capture.Type); Expression(closure.Receiver); break;
				// Native callable names are checked against the reflection function list.
				case BoundNativeCallableRead native: Reflection(native.Name); break;
				case BoundGlobalCallableRead: break;
				// A member name counts as reflection only when the receiver's static type is
				// Object.
				case BoundMemberCallableRead member: Expression(member.Receiver); if (member.Receiver.Type == BoundValueType.Object) Reflection(member.Name); break;
				case BoundCallableCall call: Expression(call.Callee); Expressions(call.Arguments); foreach (BoundValueType type in call.GenericTypeArguments) Type(type); break;
				case BoundReferenceArgument reference: Expression(reference.Target); break;
				case BoundArrayLiteral array: Expressions(array.Elements); break;
				case BoundArrayCreate array: Expression(array.Count); Expression(array.Fill); break;
				case BoundDictionaryLiteral dictionary: foreach ((BoundExpression key, BoundExpression value) in dictionary.Entries) { Expression(key); Expression(value); } break;
				case BoundIndexRead read: Expression(read.Receiver); Expressions(read.Indices); Name(read.Binding?.DeclaringType); break;
				case BoundIndexAssign write: Expression(write.Receiver); Expressions(write.Indices); Expression(write.Value); Name(write.Binding?.DeclaringType); break;
				case BoundCompoundAssignment compound: Expression(compound.Target); Expression(compound.Operation); Expression(compound.Write); break;
				case BoundAssign assign: Type(assign.Symbol.Type); Expression(assign.Value); break;
				case BoundAwait awaited: Expression(awaited.Operand); break;
				case BoundDiscard discard: Expression(discard.Value); break;
				case BoundUnary unary: Expression(unary.Operand); break;
				case BoundBinary binary: Expression(binary.Left); Expression(binary.Right); break;
				case BoundLogical logical: Expression(logical.Left); Expression(logical.Right); break;
				case BoundConditional conditional: Expression(conditional.Condition); Expression(conditional.Then); Expression(conditional.Else); break;
				case BoundConversion conversion: Type(conversion.Target); Expression(conversion.Operand); break;
				case BoundIntegralWidening conversion: Name(conversion.TargetType); Expression(conversion.Operand); break;
				case BoundRuntimeTypeCheck check: if (!check.IsRuntimeTypeParameter) Name(check.TargetType); Expression(check.Operand); break;
				case BoundTypeTest test: if (!test.IsRuntimeTypeParameter) Name(test.TargetType); Expression(test.Operand); break;
				case BoundCall call:
					Name(call.DeclaringType); Expression(call.Receiver); Expressions(call.Arguments); foreach (BoundValueType type in call.GenericTypeArguments) Type(type);
					// Reflection is detected from the call target when it is a native global or is
					// declared on Object.
					if (call.Kind == BoundCallKind.NativeGlobal || call.DeclaringType == "Object") Reflection(call.Target);
					// Constraint signature types are scanned too, because they can name catalogue
					// types that appear nowhere else in the call.
					if (call.ConstraintSignature is not null) { Type(call.ConstraintSignature.ReturnType); foreach (BoundCallParameter parameter in call.ConstraintSignature.Parameters) Type(parameter.Type); }
					break;
				case BoundNativeProperty property: Name(property.DeclaringType); Expression(property.Receiver); break;
				case BoundNew @new: Name(@new.ClassName); Name(@new.RuntimeConstructorBase); Expressions(@new.Arguments); break;
				case BoundFieldRead field: Expression(field.Receiver); break;
				case BoundFieldAssign field: Expression(field.Receiver); Expression(field.Value); break;
				case BoundDynamicPropertyRead property: Expression(property.Receiver); break;
				case BoundDynamicPropertyAssign property: Expression(property.Receiver); Expression(property.Value); break;
				case BoundPropertyRead property: Name(property.DeclaringType); Expression(property.Receiver); break;
				case BoundPropertyAssign property: Name(property.DeclaringType); Expression(property.Receiver); Expression(property.Value); break;
				case BoundSharedRead shared: Name(shared.DeclaringType); Expression(shared.Receiver); break;
				case BoundSharedAssign shared: Name(shared.DeclaringType); Expression(shared.Receiver); Expression(shared.Value); break;
				// Same rule as for statements: new expression kinds must be given a case before
				// detection will run.
				default: throw new ArgumentException("Missing library requirement traversal for " + expression.GetType().Name + ".");
			}
		}
	}
}
