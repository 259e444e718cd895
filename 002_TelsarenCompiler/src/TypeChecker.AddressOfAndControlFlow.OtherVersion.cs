/*
 * Type-checks AddressOf targets, dot-shorthand member references, event-handler signatures and the
 * structured control-flow statements (If, While, Do, For, For Each and Select Case). AddressOf
 * targets resolve to a method descriptor through the current class and its Parent chain, declared
 * globals, implicit current-module methods, built-in globals and imported modules. The result is
 * recorded in one of several resolution maps keyed by the expression. Each control-flow visitor
 * checks its conditions and scoped bodies, then leaves a StatementFlow summary in _statementFlow.
 * Several steps compare _errors.Count before and after a check, so a second diagnostic is not
 * stacked on one already reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Telsaren.Abstractions;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
	/// <summary>
	/// Compares a handler with the inherited event's descriptor: parameter count, then ByRef,
	/// modifiers and type at each position, then the return type. A count mismatch is reported once
	/// and checking still continues over the common prefix. For example, 3 declared parameters
	/// against 2 expected still checks positions 0 and 1.
	/// </summary>
	private void ValidateEventHandlerBlockSignature(
		EventHandlerDeclaration stmt,
		EventLookupResult inheritedEvent,
		TypeSymbol actualReturnType,
		string eventKind)
	{
		MemberDescriptor eventDescriptor = inheritedEvent.Descriptor;
		IReadOnlyList<ParameterDescriptor> expectedParameters = eventDescriptor.Parameters;
		if (stmt.Parameters.Count != expectedParameters.Count)
		{
			Error(
				$"Event handler '{stmt.Name.Lexeme}' must match {eventKind} '{inheritedEvent.DeclaringTypeName}.{eventDescriptor.Name}' with {FormatArgumentCount(expectedParameters.Count)}, but it declares {FormatArgumentCount(stmt.Parameters.Count)}.",
				stmt.Name.Location,
				"TYP000");
		}

		// Math.Min keeps the loop from indexing either list past its end when the counts differ.
		int parameterCount = Math.Min(stmt.Parameters.Count, expectedParameters.Count);
		for (int i = 0; i < parameterCount; i++)
		{
			Parameter actualParameter = stmt.Parameters[i];
			ParameterDescriptor expectedParameter = expectedParameters[i];
			TypeSymbol actualParameterType = ResolveParameterSignatureType(actualParameter);
			if (actualParameter.IsByRef != expectedParameter.IsByRef)
			{
				Error(
					$"Parameter '{actualParameter.Name.Lexeme}' in event handler '{stmt.Name.Lexeme}' must {(expectedParameter.IsByRef ? "be ByRef." : "not be ByRef.")}",
					actualParameter.Name);
			}

			// The Array, ParamArray and Optional flags are compared together, so any disagreement
			// among them yields a single modifier error.
			if (actualParameter.IsArray != expectedParameter.IsArray ||
				actualParameter.IsParamArray != expectedParameter.IsParamArray ||
				actualParameter.IsOptional != expectedParameter.IsOptional)
			{
				Error(
					$"Parameter '{actualParameter.Name.Lexeme}' in event handler '{stmt.Name.Lexeme}' must match the {eventKind} parameter modifiers.",
					actualParameter.Name);
			}

			TypeSymbol expectedParameterType = EffectiveArgumentParameterType(expectedParameter);
			// A mismatch is reported only when both types are known; Unknown on either side
			// suppresses the error.
			if (actualParameterType != TypeSymbol.Unknown && expectedParameterType != TypeSymbol.Unknown && !actualParameterType.Equals(expectedParameterType))
			{
				TypeMismatchError(
					$"Parameter '{actualParameter.Name.Lexeme}' in event handler '{stmt.Name.Lexeme}' must be '{expectedParameterType}'.",
					actualParameterType,
					expectedParameterType,
					actualParameter.Name.Location);
			}
		}

		TypeSymbol expectedReturnType = eventDescriptor.Type;
		// A Void event forbids any declared return type and returns early, so the return-type
		// comparison below never runs for it.
		if (ReferenceEquals(expectedReturnType, TypeSymbol.Void))
		{
			if (stmt.ReturnType.HasValue)
			{
				Error(
					$"Event handler '{stmt.Name.Lexeme}' cannot declare a return value because {eventKind} '{inheritedEvent.DeclaringTypeName}.{eventDescriptor.Name}' does not return a value.",
					stmt.ReturnType.Value);
			}
			return;
		}

		if (actualReturnType != TypeSymbol.Unknown && !actualReturnType.Equals(expectedReturnType))
		{
			// The mismatch points at the declared return type when there is one, otherwise at the
			// handler's name.
			SourceLocation location = stmt.ReturnType.HasValue ? stmt.ReturnType.Value.Location : stmt.Name.Location;
			TypeMismatchError(
				$"Event handler '{stmt.Name.Lexeme}' must return '{expectedReturnType}'.",
				actualReturnType,
				expectedReturnType,
				location);
		}
	}

	/// <summary>
	/// Singular only for exactly one: 1 gives "1 argument", while 0 gives "0 arguments".
	/// </summary>
	private static string FormatArgumentCount(int count)
		=> count == 1 ? "1 argument" : $"{count} arguments";

	/// <summary>
	/// A max of int.MaxValue means no upper bound, e.g. (2, int.MaxValue) gives "at least 2
	/// arguments", (1, 1) gives "1 argument" and (1, 3) gives "1 to 3 arguments".
	/// </summary>
	private static string FormatParameterRange(int min, int max)
	{
		if (max == int.MaxValue)
			return "at least " + FormatArgumentCount(min);
		return min == max ? FormatArgumentCount(min) : $"{min} to {max} arguments";
	}

	/// <summary>
	/// Returns false for anything that is not AddressOf, or whose target is neither a bare name nor
	/// a member access. The location is narrowed to the name token for diagnostics. The descriptor
	/// is the first overload found, not one chosen by signature.
	/// </summary>
	private bool TryResolveAddressOfHandlerDescriptor(
		Expression handler,
		out MemberDescriptor? handlerDescriptor,
		out SourceLocation location)
	{
		handlerDescriptor = null;
		location = handler.Location;

		if (handler is not AddressOfExpression addrOf)
			return false;

		switch (addrOf.Method)
		{
			case VariableExpression variable:
				location = variable.Name.Location;
				// Inside a class, a bare name is tried as a method of the class and its ancestors
				// before falling back to the global lookup.
				if (_environment.CurrentClass != null &&
					TryLookupMethodDescriptor(_environment.CurrentClass, variable.Name.Lexeme, out handlerDescriptor))
				{
					return true;
				}

				return TryLookupGlobalMethodDescriptor(variable.Name.Lexeme, out handlerDescriptor, variable.Name.Location);
			case GetExpression get:
				location = get.Name.Location;
				// Checking the receiver can itself report errors, which is why callers compare
				// error counts around this resolution.
				TypeSymbol receiverType = CheckExpression(get.Object);
				// A receiver that names a type, rather than a value, restricts the lookup to
				// shared members; an instance receiver restricts it to instance members.
				bool isTypeAccess = IsBareTypeNameAccess(get.Object);
				return TryLookupMethodDescriptor(
					receiverType,
					get.Name.Lexeme,
					out handlerDescriptor,
					isTypeAccess);
			default:
				return false;
		}
	}

	/// <summary>
	/// Sources are tried in order: declared global signatures, implicit current-module methods,
	/// built-in global functions, then imported modules. The first source with any overload wins,
	/// and its first overload is returned.
	/// </summary>
	private bool TryLookupGlobalMethodDescriptor(
		string methodName,
		out MemberDescriptor? descriptor,
		SourceLocation? location = null)
	{
		descriptor = null;
		if (!_globalMethodSignatures.TryGetValue(methodName, out List<MemberDescriptor>? overloads) ||
			overloads.Count == 0)
		{
			// Without a location, a default location is passed along with a false flag;
			// inaccessible matches are not reported from here.
			MethodLookupResult? implicitMethod = LookupImplicitCurrentModuleMethodOverloads(
				methodName,
				location ?? default,
				location.HasValue,
				reportInaccessible: false);
			if (implicitMethod is { } resolvedImplicitMethod && resolvedImplicitMethod.Overloads.Count > 0)
			{
				descriptor = resolvedImplicitMethod.Overloads[0];
				return true;
			}

			MemberDescriptor? nativeMethod = _builtInApiCatalog.GetGlobalFunction(methodName);
			if (nativeMethod != null)
			{
				descriptor = nativeMethod;
				return true;
			}

			if (TryResolveImportedModuleMethod(methodName, out MethodLookupResult importedMethod, location) &&
				importedMethod.Overloads.Count > 0)
			{
				descriptor = importedMethod.Overloads[0];
				return true;
			}
			return false;
		}

		descriptor = overloads[0];
		return true;
	}

	/// <summary>
	/// Walks from the given type up through Parent, so a method declared on a base type is found
	/// from a derived receiver. At each level, user-declared signatures come first. When
	/// isTypeAccess is null, no shared/instance filtering happens and the built-in catalog is never
	/// consulted.
	/// </summary>
	private bool TryLookupMethodDescriptor(
		TypeSymbol type,
		string methodName,
		out MemberDescriptor? descriptor,
		bool? isTypeAccess = null)
	{
		descriptor = null;
		for (TypeSymbol? current = type;
			 current != null;
			 current = current.Parent)
		{
			if (_classMethodSignatures.TryGetValue(current.Name, out Dictionary<string, List<MemberDescriptor>>? classMethods) &&
				classMethods.TryGetValue(methodName, out List<MemberDescriptor>? overloads) &&
				overloads.Count > 0)
			{
				List<MemberDescriptor> matchingOverloads = isTypeAccess.HasValue
					? FilterMembersForReceiver(overloads, isTypeAccess.Value, current.Name)
					: overloads;
				if (matchingOverloads.Count > 0)
				{
					descriptor = matchingOverloads[0];
					return true;
				}
			}

			// Built-in catalog members are searched only when the receiver kind is known, and they
			// must be methods whose IsShared matches it.
			if (isTypeAccess.HasValue)
			{
				List<MemberDescriptor> sharedOverloads = _builtInApiCatalog
					.GetMemberOverloads(current.Name, methodName)
					.Where(member => member.Kind == MemberDescriptorKind.Method && member.IsShared == isTypeAccess.Value)
					.ToList();
				if (sharedOverloads.Count > 0)
				{
					descriptor = sharedOverloads[0];
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// The generic "must be a Sub or Function" error is emitted only when resolution failed without
	/// adding an error of its own, so a more specific diagnostic is not followed by a second one.
	/// </summary>
	private void ValidateAddressOfTarget(AddressOfExpression expr)
	{
		int errorCountBefore = _errors.Count;
		if (TryResolveAddressOfHandlerDescriptor(expr, out _, out _))
			return;

		if (_errors.Count > errorCountBefore)
			return;

		(string targetName, SourceLocation targetLocation) = FormatAddressOfTarget(expr.Method);
		Error(
			$"AddressOf target '{targetName}' must be a Sub or Function.",
			targetLocation);
	}

	/// <summary>
	/// For example, AddressOf Me.Handler gives ("Me.Handler", location of Handler), and any other
	/// target shape gives ("expression", its location).
	/// </summary>
	private static (string targetName, SourceLocation targetLocation) FormatAddressOfTarget(Expression method) => method switch
	{
		VariableExpression variable => (variable.Name.Lexeme, variable.Name.Location),
		GetExpression get => (FormatAddressOfTargetName(get.Object) + "." + get.Name.Lexeme, get.Name.Location),
		_ => ("expression", method.Location)
	};

	/// <summary>
	/// Recurses through chained access, so a.b.c prints as "a.b.c"; Me, Self and Super print as
	/// keywords.
	/// </summary>
	private static string FormatAddressOfTargetName(Expression method) => method switch
	{
		VariableExpression variable => variable.Name.Lexeme,
		GetExpression get => FormatAddressOfTargetName(get.Object) + "." + get.Name.Lexeme,
		MeExpression => "Me",
		SelfExpression => "Self",
		SuperExpression => "Super",
		_ => "expression"
	};

	/// <summary>
	/// The result type is Object on every path. The target is held in both context sets only while
	/// it is checked, then removed before any resolution is recorded.
	/// </summary>
	public TypeSymbol VisitAddressOf(AddressOfExpression expr)
	{
		TrackAddressOfMethodReference(expr.Method);
		int errorCountBefore = _errors.Count;
		_callCalleeContext.Add(expr.Method);
		_addressOfTargetContext.Add(expr.Method);
		CheckExpression(expr.Method);
		_callCalleeContext.Remove(expr.Method);
		_addressOfTargetContext.Remove(expr.Method);
		// Resolution and recording happen only when checking the target added no error.
		if (_errors.Count == errorCountBefore)
		{
			ValidateAddressOfTarget(expr);
			if (TryResolveAddressOfHandlerDescriptor(expr, out MemberDescriptor? handlerDescriptor, out _) &&
				handlerDescriptor is not null)
			{
				// When the descriptor maps to a source declaration, that declaration is linked to
				// this expression.
				if (_sourceCallableDeclarations.GetValueOrDefault(handlerDescriptor) is { } sourceDeclaration)
					_resolvedAddressDeclarations[expr] = sourceDeclaration;

				// The branches are ordered and exclusive. Outside a class, a bare name in the
				// declared global overloads is recorded by its own name. Otherwise, an implicit
				// current-module or imported method is recorded as DeclaringType.Name, e.g. Foo
				// from module M becomes "M.Foo", and a built-in global is recorded as native.
				// Member access, or any target inside a class, is recorded as a member address.
				if (expr.Method is VariableExpression directValue &&
					_environment.CurrentClass == null &&
					_globalMethodSignatures.TryGetValue(directValue.Name.Lexeme, out List<MemberDescriptor>? directOverloads) &&
					directOverloads.Contains(handlerDescriptor))
				{
					_resolvedGlobalAddresses[expr] = handlerDescriptor.Name;
				}
				else if (expr.Method is VariableExpression directCoreCandidate &&
					_environment.CurrentClass == null &&
					LookupImplicitCurrentModuleMethodOverloads(
						directCoreCandidate.Name.Lexeme,
						directCoreCandidate.Location,
						false,
						reportInaccessible: false) is { } implicitMethod)
				{
					_resolvedGlobalAddresses[expr] = $"{implicitMethod.DeclaringTypeName}.{handlerDescriptor.Name}";
				}
				else if (expr.Method is VariableExpression directImportedCandidate &&
					_environment.CurrentClass == null &&
					TryResolveImportedModuleMethod(directImportedCandidate.Name.Lexeme, out MethodLookupResult importedMethod, directImportedCandidate.Location))
				{
					_resolvedGlobalAddresses[expr] = $"{importedMethod.DeclaringTypeName}.{handlerDescriptor.Name}";
				}
				else if (expr.Method is VariableExpression directFunctionCandidate &&
					_environment.CurrentClass == null &&
					_builtInApiCatalog.GetGlobalFunction(directFunctionCandidate.Name.Lexeme) is { } nativeGlobalFunction)
				{
					_resolvedNativeGlobalAddresses[expr] = nativeGlobalFunction.Name;
				}
				else if (expr.Method is GetExpression || _environment.CurrentClass != null)
				{
					_resolvedMemberAddresses[expr] = handlerDescriptor.Name;
				}
			}
		}

		return TypeSymbol.Object;
	}

	/// <summary>
	/// Resolves ".Member" against the type that the enclosing context placed in
	/// ExpectedDotShorthandType; Select Case, for example, sets it to the test type. Enum members
	/// are tried first, then shared properties of that type. Each failure reports an error and
	/// yields Unknown.
	/// </summary>
	public TypeSymbol VisitDotShorthand(DotShorthandExpression expr)
	{
		TypeSymbol? expectedType = _environment.ExpectedDotShorthandType;
		if (!CanResolveDotShorthandForExpectedType(expectedType))
		{
			Error("Dot-shorthand syntax requires a known type from context.", expr);
			return TypeSymbol.Unknown;
		}

		TypeSymbol expected = expectedType!;
		if (_enumValues.TryGetValue(expected.Name, out Dictionary<string, long>? members))
		{
			// A matching enum member stores its value for the expression and gives the enum type
			// itself.
			if (members.ContainsKey(expr.MemberName.Lexeme))
			{
				expr.ResolvedEnumTypeName = expected.Name;
				_resolvedEnumShorthandValues[expr] = members[expr.MemberName.Lexeme];
				return expected;
			}

			Error($"'{expr.MemberName.Lexeme}' is not a member of enum '{expected.Name}'.", expr.MemberName);
			return TypeSymbol.Unknown;
		}

		if (TryResolveDotShorthandSharedProperty(expr, expected, out TypeSymbol resolvedSharedPropertyType))
			return resolvedSharedPropertyType;

		Error($"'.{expr.MemberName.Lexeme}' is not a compatible shared property of expected type '{expected.Name}'.", expr.MemberName);
		return TypeSymbol.Unknown;
	}

	/// <summary>
	/// Rejects null, Unknown, Object, Void, Nothing and type parameters as the expected type.
	/// </summary>
	private static bool CanResolveDotShorthandForExpectedType(TypeSymbol? type)
		=> type != null &&
		   !ReferenceEquals(type, TypeSymbol.Unknown) &&
		   !ReferenceEquals(type, TypeSymbol.Object) &&
		   !ReferenceEquals(type, TypeSymbol.Void) &&
		   !ReferenceEquals(type, TypeSymbol.Nothing) &&
		   !type.IsTypeParameter;

	/// <summary>
	/// Returns true whenever a property was found, even after reporting an error, in which case
	/// propertyType is Unknown. The caller's generic "not a compatible shared property" error
	/// therefore appears only when nothing matched. User-declared properties are tried before
	/// built-in ones.
	/// </summary>
	private bool TryResolveDotShorthandSharedProperty(
		DotShorthandExpression expr,
		TypeSymbol expectedType,
		out TypeSymbol propertyType)
	{
		propertyType = TypeSymbol.Unknown;

		if (LookupPropertyDescriptorForReceiver(expectedType, expr.MemberName.Lexeme, isTypeAccess: true) is { } user)
		{
			// An inaccessible property still counts as found, so only the access error is
			// reported.
			if (!CanAccessMember(user.DeclaringTypeName, user.Descriptor.Access))
			{
				Error(
					FormatInaccessibleMemberMessage(expr.MemberName.Lexeme, user.Descriptor.Access, user.DeclaringTypeName),
					expr.MemberName);
				return true;
			}

			propertyType = ResolvePropertyType(user.Descriptor);
			// The property's type must be assignable to the expected type; otherwise the result is
			// reset to Unknown.
			if (propertyType != TypeSymbol.Unknown && !IsAssignable(propertyType, expectedType))
			{
				Error(
					$"Shared property '{expectedType.Name}.{expr.MemberName.Lexeme}' returns '{propertyType}', which is not assignable to expected type '{expectedType}'.",
					expr.MemberName);
				propertyType = TypeSymbol.Unknown;
				return true;
			}

			if (user.Descriptor.IsComputed && user.Descriptor.IsGetterEmpty)
			{
				Warning(
					"Computed property '" + expr.MemberName.Lexeme + "' has an empty getter, so reading it returns only the default value.",
					expr.MemberName.Location,
					WarningCategory.EmptyComputedPropertyAccessor,
					expr.MemberName.Lexeme.Length);
			}
			WarnIfMemberDeprecated(user.Descriptor, expr.MemberName.Location, user.DeclaringTypeName, expr.MemberName.Lexeme.Length);

			// On success, the constant read is tracked and the binding is recorded under the
			// declaring type's name.
			TrackConstantRead(user.DeclaringTypeName, expr.MemberName.Lexeme);
			expr.ResolvedSharedPropertyTypeName = user.DeclaringTypeName;
			_resolvedPropertyBindings[expr] = PropertyAccess(user);
			return true;
		}

		MemberDescriptor? nativeProperty = LookupBuiltInMember(
			expectedType,
			expr.MemberName.Lexeme,
			true,
			MemberDescriptorKind.Property);
		if (nativeProperty == null || nativeProperty.Kind != MemberDescriptorKind.Property)
			return false;

		// The built-in property type may be specialized for the expected container type; the
		// declared type is used when specialization returns null.
		propertyType = SubstituteContainerType(expectedType, nativeProperty.Type, expr.MemberName.Lexeme)
			?? nativeProperty.Type;

		if (propertyType != TypeSymbol.Unknown && !IsAssignable(propertyType, expectedType))
		{
			Error(
				$"Shared property '{expectedType.Name}.{expr.MemberName.Lexeme}' returns '{propertyType}', which is not assignable to expected type '{expectedType}'.",
				expr.MemberName);
			propertyType = TypeSymbol.Unknown;
			return true;
		}

		WarnIfMemberDeprecated(nativeProperty, expr.MemberName.Location, expectedType.Name, expr.MemberName.Lexeme.Length);
		expr.ResolvedSharedPropertyTypeName = expectedType.Name;
		// Built-in bindings use the expected type's name and carry over the descriptor's constant
		// value.
		_resolvedPropertyBindings[expr] = new ResolvedPropertyAccessInfo(
			expectedType.Name,
			nativeProperty.Name,
			true,
			true,
			nativeProperty.IsComputed) { ConstantValue = nativeProperty.ConstantValue };
		return true;
	}

	/// <summary>
	/// Each condition is checked for always-true/false before it is type-checked. The flow is the
	/// union of every branch's flow.
	/// </summary>
	public TypeSymbol VisitIf(IfStatement stmt)
	{
		CheckConditionAlwaysTrueOrFalse(stmt.Condition);
		CheckExpression(stmt.Condition);
		CheckEmptyBlock(stmt.ThenBranch, stmt.Location, "If", 0);
		StatementFlow flow = CheckScopedStatementList(stmt.ThenBranch);
		foreach ((Expression condition, List<Statement> branch) in stmt.ElseIfBranches)
		{
			CheckConditionAlwaysTrueOrFalse(condition);
			CheckExpression(condition);
			flow |= CheckScopedStatementList(branch);
		}
		if (stmt.ElseBranch != null)
		{
			flow |= CheckScopedStatementList(stmt.ElseBranch);
		}

		// Without an Else, control can skip every branch and reach the next statement, so
		// FallThrough is added; with an Else, the union of branch flows stands alone.
		_statementFlow = stmt.ElseBranch == null ? flow | StatementFlow.FallThrough : flow;
		return TypeSymbol.Void;
	}

	public TypeSymbol VisitWhile(WhileStatement stmt)
	{
		CheckConditionAlwaysTrueOrFalse(stmt.Condition);
		CheckExpression(stmt.Condition);
		CheckEmptyBlock(stmt.Body, stmt.Location, "While", 0);
		StatementFlow bodyFlow = CheckScopedStatementList(stmt.Body);
		// The body may run zero times, so FallThrough is always set, and only the body's
		// FunctionExit bit is carried out of the loop.
		_statementFlow = StatementFlow.FallThrough | (bodyFlow & StatementFlow.FunctionExit);
		return TypeSymbol.Void;
	}

	public TypeSymbol VisitDoLoop(DoLoopStatement stmt)
	{
		if (stmt.Condition != null)
		{
			CheckConditionAlwaysTrueOrFalse(stmt.Condition);
			CheckExpression(stmt.Condition);
		}
		CheckEmptyBlock(stmt.Body, stmt.Location, "Do", 0);
		StatementFlow bodyFlow = CheckScopedStatementList(stmt.Body);
		// Only DoLoop and DoUntilLoop count as post-tested, so their body runs at least once. If
		// that body's flow is exactly FunctionExit, as in Do ... Return ... Loop, the loop cannot
		// fall through. Every other case gets FallThrough plus the body's FunctionExit bit.
		bool postTestedLoop = stmt.Kind is DoLoopKind.DoLoop or DoLoopKind.DoUntilLoop;
		_statementFlow = !postTestedLoop || bodyFlow != StatementFlow.FunctionExit
			? StatementFlow.FallThrough | (bodyFlow & StatementFlow.FunctionExit)
			: StatementFlow.FunctionExit;
		return TypeSymbol.Void;
	}

	public TypeSymbol VisitFor(ForStatement stmt)
	{
		TypeEnvironment saved = _environment;
		// Start, End and Step are checked in the new scope before the loop variable is defined
		// there.
		_environment = _environment.BeginScope();

		TypeSymbol startType = CheckExpression(stmt.Start);
		TypeSymbol endType = CheckExpression(stmt.End);
		TypeSymbol? stepType = stmt.Step != null ? CheckExpression(stmt.Step) : null;

		// The declared type wins; otherwise the start expression's type is used, and Integer when
		// the start is Unknown.
		TypeSymbol variableType = stmt.TypeName.HasValue
			? ResolveDeclaredType(stmt.TypeName.Value)
			: startType != TypeSymbol.Unknown ? startType : TypeSymbol.Integer;
		_forLoopVariableTypes[stmt] = variableType;

		// A non-numeric variable type skips the input checks, so only one error is reported for
		// it.
		if (variableType != TypeSymbol.Unknown && !IsNumeric(variableType))
		{
			Error($"For loop variable '{stmt.Variable.Lexeme}' must be numeric, not '{variableType}'.",
				stmt.TypeName ?? stmt.Variable);
		}
		else
		{
			CheckForLoopInput(stmt.Start, startType, variableType, "start value");
			CheckForLoopInput(stmt.End, endType, variableType, "end value");
			if (stmt.Step != null && stepType != null)
				CheckForLoopInput(stmt.Step, stepType, variableType, "Step value");
		}

		WarnIfShadowingMember(stmt.Variable, "Variable");
		_environment.DefineWithLocation(stmt.Variable.Lexeme, variableType, stmt.Variable.Location, stmt.Variable.Lexeme.Length);
		_environment.RecordValueDeclaration(stmt.Variable.Lexeme, new ResolvedValueDeclaration(stmt));
		_declaredValueTypes[stmt] = variableType;

		CheckEmptyBlock(stmt.Body, stmt.Location, "For", 0);
		StatementFlow bodyFlow = CheckScopedStatementList(stmt.Body);
		_statementFlow = StatementFlow.FallThrough | (bodyFlow & StatementFlow.FunctionExit);

		// Restoring the saved environment keeps the loop variable from being visible after the
		// loop.
		_environment = saved;
		return TypeSymbol.Void;
	}

	private void CheckForLoopInput(
		Expression expression,
		TypeSymbol sourceType,
		TypeSymbol variableType,
		string role)
	{
		// An Unknown loop type skips the check, because its cause has already been handled
		// elsewhere.
		if (variableType == TypeSymbol.Unknown)
			return;

		// When the value is assignable, any implicit cast is recorded for the expression;
		// otherwise a mismatch is reported.
		if (IsAssignableAndRecordImplicitCast(expression, sourceType, variableType))
			return;

		TypeMismatchError(
			$"For loop {role} of type '{sourceType}' cannot be assigned to loop variable of type '{variableType}'.",
			sourceType,
			variableType,
			expression.Location,
			expression);
	}

	/// <summary>
	/// The collection is checked in the enclosing scope. Variables the environment marks as arrays
	/// skip the Iterable and Iterator checks.
	/// </summary>
	public TypeSymbol VisitForEach(ForEachStatement stmt)
	{
		TypeSymbol collectionType = CheckExpression(stmt.Collection);
		bool isArrayVariable = false;
		if (stmt.Collection is VariableExpression vexpr)
			isArrayVariable = _environment.IsArrayVariable(vexpr.Name.Lexeme);
		if (!isArrayVariable && !IsIterable(collectionType))
		{
			Error($"Type '{collectionType.Name}' is not iterable. Add 'Implements Iterable' to the class declaration.",
				stmt);
		}

		if (!isArrayVariable && collectionType != TypeSymbol.Unknown)
		{
			TypeSymbol? iteratorType = LookupMethodType(collectionType, "GetIterator");
			if (iteratorType != null && !IsIterator(iteratorType))
			{
				Error($"Type '{iteratorType.Name}' returned by GetIterator() does not implement Iterator. Add 'Implements Iterator' to the class declaration.",
					stmt);
			}
		}

		TypeSymbol? iteratorElementType = null;
		// Arrays and dictionaries skip the Current lookup, so their element types come from the
		// array and dictionary rules in GetForEachElementType.
		if (!isArrayVariable && collectionType != TypeSymbol.Unknown && collectionType.ArrayElementType == null && !collectionType.IsDictionary)
		{
			TypeSymbol? iteratorType = LookupMethodType(collectionType, "GetIterator");
			if (iteratorType != null)
			{
				iteratorElementType = LookupPropertyType(iteratorType, "Current");
			}
		}

		TypeEnvironment saved = _environment;
		_environment = _environment.BeginScope();

		TypeSymbol varType;
		if (stmt.TypeName.HasValue)
		{
			varType = ResolveDeclaredType(stmt.TypeName.Value);
			if (collectionType != TypeSymbol.Unknown && varType != TypeSymbol.Unknown)
			{
				TypeSymbol elemType = GetForEachElementType(collectionType, iteratorElementType);
				if (!IsAssignable(elemType, varType))
				{
					Error($"For Each variable type '{varType}' does not match collection element type '{elemType}'.",
						stmt);
				}
				else if (varType.Equals(TypeSymbol.KeyValuePair) &&
					elemType.KeyValuePairKeyType != null &&
					elemType.KeyValuePairValueType != null)
				{
					varType = elemType;
				}
			}
		}
		else
		{
			varType = GetForEachElementType(collectionType, iteratorElementType);
		}

		WarnIfShadowingMember(stmt.Variable, "Variable");
		_environment.DefineWithLocation(stmt.Variable.Lexeme, varType, stmt.Variable.Location, stmt.Variable.Lexeme.Length);
		_environment.RecordValueDeclaration(stmt.Variable.Lexeme, new ResolvedValueDeclaration(stmt));
		_declaredValueTypes[stmt] = varType;
		CheckEmptyBlock(stmt.Body, stmt.Location, "For Each", 0);
		StatementFlow bodyFlow = CheckScopedStatementList(stmt.Body);
		_statementFlow = StatementFlow.FallThrough | (bodyFlow & StatementFlow.FunctionExit);

		_environment = saved;
		return TypeSymbol.Void;
	}

	/// <summary>
	/// Precedence: the iterator's Current type, then an Iterable with exactly one type argument,
	/// array element, hash-set element, then the dictionary pair. Unparameterized arrays and hash
	/// sets and Unknown yield Unknown; any other type is returned unchanged.
	/// </summary>
	private static TypeSymbol GetForEachElementType(TypeSymbol collectionType, TypeSymbol? iteratorElementType)
	{
		if (iteratorElementType != null)
			return iteratorElementType;

		if (collectionType.Name.Equals(TypeSymbol.Iterable.Name, StringComparison.OrdinalIgnoreCase) &&
			collectionType.TypeArguments is { Count: 1 } typeArguments)
		{
			return typeArguments[0];
		}

		if (collectionType.ArrayElementType != null)
			return collectionType.ArrayElementType;
		if (collectionType.HashSetElementType != null)
			return collectionType.HashSetElementType;

		TypeSymbol? dictionaryElementType = GetDictionaryForEachElementType(collectionType);
		if (dictionaryElementType != null)
			return dictionaryElementType;

		if (collectionType is { IsArray: true, IsParameterized: false } or
			{ IsHashSet: true, IsParameterized: false } ||
			collectionType == TypeSymbol.Unknown)
		{
			return TypeSymbol.Unknown;
		}

		return collectionType;
	}

	private static TypeSymbol? GetDictionaryForEachElementType(TypeSymbol collectionType)
	{
		if (!collectionType.IsDictionary)
			return null;

		// A dictionary with both key and value types gives a parameterized pair; if either is
		// missing, it gives the bare KeyValuePair.
		return collectionType.DictionaryKeyType != null && collectionType.DictionaryValueType != null
			? TypeSymbol.KeyValuePairOf(collectionType.DictionaryKeyType, collectionType.DictionaryValueType)
			: TypeSymbol.KeyValuePair;
	}

	public TypeSymbol VisitSelectCase(SelectCaseStatement stmt)
	{
		TypeSymbol testType = CheckValueExpression(stmt.TestExpression);
		bool testingTypeValue = testType == TypeSymbol.TypeInfo;

		// Starting at FallThrough and only ORing in body flows means the result always includes
		// FallThrough, with or without Else.
		StatementFlow flow = StatementFlow.FallThrough;
		foreach ((List<Expression> conditions, List<Statement> body, SourceLocation location) in stmt.Cases)
		{
			CheckEmptyBlock(body, location, "Case", "Case".Length);
			foreach (Expression condition in conditions)
			{
				// Each condition sees the test type as its dot-shorthand context, so Case .Red
				// resolves against the tested enum; the previous context is restored after every
				// condition.
				TypeSymbol? previousExpectedDotShorthandType = _environment.ExpectedDotShorthandType;
				_environment.ExpectedDotShorthandType = testType;
				switch (condition)
				{
					case CaseIsExpression isCondition:
						// For Case Is A, the operand is resolved as a type name and recorded
						// rather than checked as a value. Other Is operators compare the operand
						// with the test.
						if (isCondition.Operator.Type == TokenType.IsA)
						{
							if (isCondition.Operand is VariableExpression isOperand)
							{
								TypeSymbol resolved = ResolveDeclaredType(isOperand.Name);
								if (resolved != TypeSymbol.Unknown)
									_resolvedTypeNames[isOperand] = resolved.Name;
							}
						}
						else
						{
							TypeSymbol operandType = CheckValueExpression(isCondition.Operand);
							ValidateComparisonOperator(isCondition.Operator, testType, operandType);
						}
						break;
					case CaseRangeExpression rangeCondition:
					{
						TypeSymbol lowerType = CheckValueExpression(rangeCondition.LowerBound);
						// Case a To b is validated as test >= a and test <= b.
						ValidateComparisonOperator(TokenType.GreaterEqual, ">=", rangeCondition.LowerBound.Location, testType, lowerType);
						TypeSymbol upperType = CheckValueExpression(rangeCondition.UpperBound);
						ValidateComparisonOperator(TokenType.LessEqual, "<=", rangeCondition.UpperBound.Location, testType, upperType);
						break;
					}
					default:
						// When the test value is a TypeInfo, a condition that names a type is
						// checked as a type access instead of being compared with =.
						if (testingTypeValue && TryResolveTypeAccessExpression(condition, out _))
						{
							CheckExpression(condition);
						}
						else
						{
							TypeSymbol conditionType = CheckValueExpression(condition);
							ValidateComparisonOperator(TokenType.Equal, "=", condition.Location, testType, conditionType);
						}
						break;
				}
				_environment.ExpectedDotShorthandType = previousExpectedDotShorthandType;
			}
			flow |= CheckScopedStatementList(body);
		}

		if (stmt.ElseBranch != null)
		{
			CheckEmptyBlock(stmt.ElseBranch, stmt.ElseLocation ?? stmt.Location, "Else", "Else".Length);
			flow |= CheckScopedStatementList(stmt.ElseBranch);
		}

		_statementFlow = flow;
		return TypeSymbol.Void;
	}
}
