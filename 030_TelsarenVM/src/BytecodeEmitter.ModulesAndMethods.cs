/*
 * Emits bytecode for enum, interface, module and namespace declarations, for named method bodies
 * and for inline functions. Each type declaration runs the same sequence: Class creates the
 * runtime type with a kind byte, DefineGlobal stores it under its qualified name, and a nested
 * type is then attached as a property of its enclosing module or class. Method bodies and lambdas
 * are compiled by a child emitter. Its finished function becomes a constant, Closure loads it
 * along with its upvalue descriptors, and named methods are then bound with Method or
 * SharedMethod. Module emission swaps _currentModule and _currentClass for its members and
 * restores both afterwards. Helpers build the parameter-type signatures used as method keys, fill
 * parameter metadata, and decide whether array literal elements are compile-time constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.VM;

public partial class BytecodeEmitter : IExpressionVisitor<VoidReturn>, IStatementVisitor<VoidReturn>
{
    /// <summary>
    /// Member values auto-number from zero and restart after any explicit value. For example, A, B
    /// = 5, C, D = -2, E yields 0, 5, 6, -2, -1. Each value is stored as a shared field on the enum
    /// type.
    /// </summary>
    public VoidReturn VisitEnumDeclaration(EnumDeclaration stmt)
    {
        var enumName = stmt.Name.Lexeme;
        var containerName = GetCurrentEnumContainerName();
        var qualifiedEnumName = QualifyTypeName(enumName, containerName);
        _knownTypes.Add(qualifiedEnumName);
        // Values are pre-registered before any bytecode is emitted. Module emission makes the same
        // call for its enum members before it emits any member.
        PreRegisterEnumValues(stmt, containerName);
        // Class takes the constant index of the qualified name followed by a kind byte, and
        // DefineGlobal then stores the new type under that same qualified name.
        EmitOpCode(OpCode.Class, stmt.Location);
        EmitUInt16(MakeConstant(qualifiedEnumName, stmt.Location), stmt.Location);
        EmitByte((byte)Telsaren.Compiler.RuntimeTypeKind.Enum, stmt.Location);
        EmitOpCode(OpCode.DefineGlobal, stmt.Location);
        EmitUInt16(MakeConstant(qualifiedEnumName, stmt.Location), stmt.Location);

        // Inside a module body the enum is also set as a property of the module object under its
        // unqualified name. SetProperty leaves a value on the stack, so it is popped.
        if (IsCurrentModuleBody())
        {
            EmitOpCode(OpCode.GetGlobal, stmt.Location);
            EmitUInt16(MakeConstant(_currentModule.QualifiedName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.GetGlobal, stmt.Location);
            EmitUInt16(MakeConstant(qualifiedEnumName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.SetProperty, stmt.Location);
            EmitUInt16(MakeConstant(enumName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.Pop, stmt.Location); // discard result of SET_FIELD
        }

        // Inside a class that is not a module body, the enum is attached to the class global
        // instead. The conditions make this branch and the module branch mutually exclusive.
        if (_currentClass != null && !IsCurrentModuleBody())
        {
            EmitOpCode(OpCode.GetGlobal, stmt.Location);
            EmitUInt16(MakeConstant(_currentClass.Name, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.GetGlobal, stmt.Location);
            EmitUInt16(MakeConstant(qualifiedEnumName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.SetProperty, stmt.Location);
            EmitUInt16(MakeConstant(enumName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.Pop, stmt.Location); // discard result of SET_FIELD
        }

        // The enum type stays loaded for the whole member loop and is popped once after it.
        EmitOpCode(OpCode.GetGlobal, stmt.Location);
        EmitUInt16(MakeConstant(qualifiedEnumName, stmt.Location), stmt.Location);
        long nextValue = 0;
        foreach (var (name, explicitValue) in stmt.Members)
        {
            if (explicitValue != null)
            {
                // Only a plain integer literal or a negated one is accepted. Any other expression
                // reports an error but still emits the current counter, so emission of the
                // remaining members continues.
                if (explicitValue is LiteralExpression { Value: long literalValue })
                {
                    nextValue = literalValue;
                }
                else if (explicitValue is UnaryExpression { Operator.Type: Telsaren.Compiler.TokenType.Minus, Operand: LiteralExpression { Value: long unaryValue } })
                {
                    nextValue = -unaryValue;
                }
                else
                {
                    Error("Enum values must be integer literals.", explicitValue);
                }
            }

            EmitConstant(nextValue, name.Location);
            EmitOpCode(OpCode.DeclareSharedField, name.Location);
            EmitUInt16(MakeConstant(name.Lexeme, name.Location), name.Location);
            // Incrementing after every member makes the next implicit member follow the last
            // emitted value, whether that value was implicit or explicit.
            nextValue++;
        }

        EmitOpCode(OpCode.Pop, stmt.Location); // pop loaded enum type

        return VoidReturn.Instance;
    }
    /// <summary>
    /// Creates an Interface-kind type and attaches it to the module whenever a module context
    /// exists, with no class attachment. Members are then recorded only as prototypes. Subs and
    /// functions become AbstractMethod keys, events become DeclareEvent entries, and properties
    /// become abstract accessor keys.
    /// </summary>
    public VoidReturn VisitInterfaceDeclaration(InterfaceDeclaration stmt)
    {
        var interfaceName = stmt.Name.Lexeme;
        var runtimeInterfaceName = QualifyTypeName(interfaceName, CurrentTypeContainerName);
        _knownTypes.Add(runtimeInterfaceName);
        // Create the interface type on the stack
        EmitOpCode(OpCode.Class, stmt.Location);
        EmitUInt16(MakeConstant(runtimeInterfaceName, stmt.Location), stmt.Location);
        EmitByte((byte)Telsaren.Compiler.RuntimeTypeKind.Interface, stmt.Location);

        // Register it as `interfaceName` in globals
        EmitOpCode(OpCode.DefineGlobal, stmt.Location);
        EmitUInt16(MakeConstant(runtimeInterfaceName, stmt.Location), stmt.Location);

        if (_currentModule != null)
        {
            EmitOpCode(OpCode.GetGlobal, stmt.Location);
            EmitUInt16(MakeConstant(_currentModule.QualifiedName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.GetGlobal, stmt.Location);
            EmitUInt16(MakeConstant(runtimeInterfaceName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.SetProperty, stmt.Location);
            EmitUInt16(MakeConstant(interfaceName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.Pop, stmt.Location); // discard result of SET_FIELD
        }

        // Register each method by name (prototypes only, no actual body)
        EmitOpCode(OpCode.GetGlobal, stmt.Location);
        EmitUInt16(MakeConstant(runtimeInterfaceName, stmt.Location), stmt.Location); // Load interface type for method declarations
        foreach (var method in stmt.Methods)
        {
            if (method is SubDeclaration subDecl)
            {
                // The key is the name, a slash and the type signature, such as
                // Draw/Integer,String. A parameterless method gives Draw/.
                var name = subDecl.Name.Lexeme + "/" + BuildTypeSignature(subDecl.Parameters);

                // Add method signature to interface type (no bytecode needed for interface methods)
                EmitOpCode(OpCode.AbstractMethod, stmt.Location);
                EmitUInt16(MakeConstant(name, stmt.Location), stmt.Location);
            }
            else if (method is FunctionDeclaration funcDecl)
            {
                var name = funcDecl.Name.Lexeme + "/" + BuildTypeSignature(funcDecl.Parameters);

                // Add method signature to interface type (no bytecode needed for interface methods)
                EmitOpCode(OpCode.AbstractMethod, stmt.Location);
                EmitUInt16(MakeConstant(name, stmt.Location), stmt.Location);
            }
            else if (method is EventDeclaration eventDecl)
            {
                EmitOpCode(OpCode.DeclareEvent, stmt.Location);
                EmitUInt16(MakeConstant(eventDecl.Name.Lexeme, stmt.Location), stmt.Location);
            }
            else if (method is PropertyDeclaration propertyDecl)
            {
                EmitOpCode(OpCode.AbstractMethod, propertyDecl.Location);
                // The getter takes no parameters, so its key ends right after the slash, as in
                // $get_Count/.
                EmitUInt16(MakeConstant("$get_" + propertyDecl.Name.Lexeme + "/", propertyDecl.Location), propertyDecl.Location);
                if (!propertyDecl.IsReadonly)
                {
                    // A parameter named value with the property's type is synthesized so the
                    // setter key is built the same way as a method key, giving for example
                    // $set_Count/Integer. Readonly properties get no setter prototype.
                    var setValueParam = new Parameter(new Token(Telsaren.Compiler.TokenType.Identifier, "value", null, propertyDecl.Location), propertyDecl.TypeName, null, false, false, false, false, propertyDecl.IsArray, false);
                    var setName = "$set_" + propertyDecl.Name.Lexeme + "/" + BuildTypeSignature([setValueParam]);
                    EmitOpCode(OpCode.AbstractMethod, propertyDecl.Location);
                    EmitUInt16(MakeConstant(setName, propertyDecl.Location), propertyDecl.Location);
                }
            }
        }
        EmitOpCode(OpCode.Pop, stmt.Location); // pop loaded interface type

        return VoidReturn.Instance;
    }

    /// <summary>
    /// Works in two passes. The first records every function, sub, var and const in a new
    /// ClassContext before anything is emitted, so emitting any member sees the full member list,
    /// including members declared later. The second emits the module type, nests it in any parent
    /// module, imports it, holds it in a synthetic local while the members are emitted, then
    /// restores both contexts.
    /// </summary>
    public VoidReturn VisitModuleDeclaration(ModuleDeclaration stmt)
    {
        var moduleName = stmt.Name.Lexeme;
        var qualifiedModuleName = QualifyTypeName(moduleName, CurrentTypeContainerName);
        _knownTypes.Add(qualifiedModuleName);
        var previousModule = _currentModule;
        // The new context links to the previous one, so nested modules form a chain that is
        // unwound on exit.
        _currentModule = new ModuleContext(moduleName, qualifiedModuleName, previousModule);

        var previousClass = _currentClass;
        _currentClass = new ClassContext(qualifiedModuleName, false, true, previousClass);
        foreach (var member in stmt.Members)
        {
            if (member is FunctionDeclaration func)
            {
                _currentClass.DeclaredMethods.Add(func.Name.Lexeme + "/" + BuildTypeSignature(func.Parameters));
                // Arity keys use the parameter count rather than the types; Add with two
                // parameters gives Add/2.
                _currentClass.DeclaredMethodArity.Add($"{func.Name.Lexeme}/{func.Parameters.Count}");
                _currentClass.SharedMethodNames.Add(func.Name.Lexeme);
                // Module functions and subs are all recorded as shared, both by name and in the
                // arity range.
                RecordMethodArityRange(func.Name.Lexeme, func.Parameters, true);
            }
            else if (member is SubDeclaration sub)
            {
                _currentClass.DeclaredMethods.Add(sub.Name.Lexeme + "/" + BuildTypeSignature(sub.Parameters));
                _currentClass.DeclaredMethodArity.Add($"{sub.Name.Lexeme}/{sub.Parameters.Count}");
                _currentClass.SharedMethodNames.Add(sub.Name.Lexeme);
                RecordMethodArityRange(sub.Name.Lexeme, sub.Parameters, true);
            }
            else if (member is VarDeclaration var)
            {
                _currentClass.SharedFields.Add(var.Name.Lexeme);
            }
            else if (member is ConstDeclaration constDecl)
            {
                _currentClass.SharedFields.Add(constDecl.Name.Lexeme);
            }
        }

        EmitOpCode(OpCode.Class, stmt.Location);
        EmitUInt16(MakeConstant(qualifiedModuleName, stmt.Location), stmt.Location);
        EmitByte((byte)Telsaren.Compiler.RuntimeTypeKind.Module, stmt.Location);
        EmitOpCode(OpCode.DefineGlobal, stmt.Location);
        EmitUInt16(MakeConstant(qualifiedModuleName, stmt.Location), stmt.Location);

        // A nested module becomes a property of its parent module under its simple name, and the
        // SetProperty result is discarded.
        if (previousModule != null)
        {
            EmitOpCode(OpCode.GetGlobal, stmt.Location);
            EmitUInt16(MakeConstant(previousModule.QualifiedName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.GetGlobal, stmt.Location);
            EmitUInt16(MakeConstant(qualifiedModuleName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.SetProperty, stmt.Location);
            EmitUInt16(MakeConstant(moduleName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.Pop, stmt.Location); // discard result of SET_FIELD
        }

        // Import is given the qualified name, and GetGlobal then pushes the module so it can
        // become the synthetic local below.
        EmitOpCode(OpCode.Import, stmt.Location);
        EmitUInt16(MakeConstant(qualifiedModuleName, stmt.Location), stmt.Location);
        EmitOpCode(OpCode.GetGlobal, stmt.Location);
        EmitUInt16(MakeConstant(qualifiedModuleName, stmt.Location), stmt.Location);

        // The slot is read before DeclareLocal so it names the slot the new local occupies. That
        // is the slot EndSyntheticLocal later releases.
        var moduleSlot = _localCount;
        DeclareLocal($"$module:{qualifiedModuleName}", stmt.Location);

        // Enum values for every enum member are registered before any member is emitted, not only
        // when each enum is reached in order.
        foreach (var member in stmt.Members)
        {
            if (member is EnumDeclaration enumDecl)
                PreRegisterEnumValues(enumDecl, qualifiedModuleName);
        }

        foreach (var member in stmt.Members)
        {
            EmitTypeMemberDeclaration(member);
        }

        EndSyntheticLocal(moduleSlot, stmt.Location);

        // Restoring in reverse order of setup returns the emitter to the enclosing class and
        // module exactly as they were.
        _currentClass = previousClass;
        _currentModule = previousModule;
        return VoidReturn.Instance;
    }

    public VoidReturn VisitNamespaceDeclaration(NamespaceDeclaration stmt)
    {
        // Push the fully-qualified namespace name so member declarations belong to the
        // namespace and resolve names against it, and register it as a known namespace.
        string nsName = QualifyNamespaceName(stmt.FullPath, CurrentNamespaceQualifiedName);
        AddNamespaceName(nsName);
        _namespaceContext.Push(nsName);
        foreach (var member in stmt.Members)
        {
            EmitStatement(member);
        }
        // The name is popped only after all members, so nested namespaces qualify themselves
        // against this one.
        _namespaceContext.Pop();
        return VoidReturn.Instance;
    }

    public VoidReturn VisitImport(ImportStatement stmt)
    {
        // Imports emit no bytecode
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Joins parameter types with commas and no spaces. An untyped parameter counts as Object and a
    /// param array gets a ParamArray prefix, so (x As Integer, y, ParamArray z As String) gives
    /// Integer,Object,ParamArray String. No parameters gives an empty string.
    /// </summary>
    private static string BuildTypeSignature(IReadOnlyList<Parameter> parameters)
    {
        if (parameters.Count == 0) return "";
        return string.Join(",", parameters.Select(p => (p.IsParamArray ? "ParamArray " : "") + (p.TypeName.HasValue ? p.TypeName.Value.Lexeme : "Object")));
    }

    /// <summary>
    /// Produces the readable form used in error messages, with comma-space separators and no
    /// ParamArray marker. For example, Add(Integer, Object), or Add() when there are no parameters.
    /// </summary>
    private static string FormatMethodSignature(string name, IReadOnlyList<Parameter> parameters)
    {
        if (parameters.Count == 0)
            return name + "()";

        var parameterTypes = parameters.Select(parameter => parameter.TypeName?.Lexeme ?? "Object");
        return $"{name}({string.Join(", ", parameterTypes)})";
    }

    private static string BuildDuplicateMethodSignatureMessage(string className, string methodName, IReadOnlyList<Parameter> parameters)
    {
        return $"Class '{className}' already defines '{FormatMethodSignature(methodName, parameters)}'. " +
               "Telsaren overloads by parameter types only; return type is not part of the method signature.";
    }

    /// <summary>
    /// Returns the override runtime name from the type checker's resolved descriptor. It returns
    /// null when there is no type-check result or the declaration was not resolved, so callers fall
    /// back to the name/signature key.
    /// </summary>
    private string OverrideRuntimeName(Statement declaration)
    {
        return _typeCheckResult?.ResolvedCallableDeclarations.TryGetValue(declaration, out var resolved) == true
            ? resolved.Descriptor.OverrideRuntimeName
            : null;
    }

    /// <summary>
    /// Compiles the body in a child emitter, then emits a Closure for it and binds it under its
    /// key. In a module, shared methods also become globals, and a first parameter marked Extends
    /// registers an extension.
    /// </summary>
    private void EmitMethod(string name, List<Parameter> parameters, List<Statement> body, FunctionType type, SourceLocation loc, bool isShared = false, Token? returnType = null, bool isAsync = false, bool isArrayReturn = false, List<GenericTypeParameter> typeParameters = null, string runtimeName = null)
    {
        var sig = BuildTypeSignature(parameters);
        var methodDictKey = runtimeName ?? name + "/" + sig;
        // Duplicates are detected per class on the runtime key. The method is then reported and
        // nothing is emitted for it. Outside a class there is no duplicate check.
        if (_currentClass != null && !_currentClass.EmittedMethods.Add(methodDictKey))
        {
            Error(BuildDuplicateMethodSignatureMessage(_currentClass.Name, name, parameters), loc);
            return;
        }

        var childEmitter = new BytecodeEmitter(this, name, parameters.Count, type);
        childEmitter._isAsyncMethod = isAsync;
        childEmitter._function.DisplayName = GetCallableDisplayName(name);
        if (isAsync)
        {
            childEmitter._function.IsAsync = true;
        }
        childEmitter.SetRuntimeGenericTypeParameters(typeParameters);

        // Parameters are declared in order before any local the body creates, and ByRef names are
        // tracked so the child emitter can treat them specially.
        foreach (var p in parameters)
        {
            childEmitter.DeclareLocal(p.Name.Lexeme, loc);
            if (p.IsByRef) childEmitter._byRefLocals.Add(p.Name.Lexeme);
        }
        SetFunctionMetadata(childEmitter, parameters);
        childEmitter.EmitProfileMethodEnter(loc);
        if (returnType != null)
        {
            // A canonical declared name wins. Otherwise an array return is spelled Array(Of T),
            // and anything else uses the raw lexeme.
            var returnTypeName = TryGetCanonicalDeclaredTypeName(returnType.Value) ?? (isArrayReturn ? "Array(Of " + returnType.Value.Lexeme + ")" : returnType.Value.Lexeme);
            childEmitter._function.ReturnTypeName = returnTypeName;
        }
        // Only instance methods whose body contains an inline function store Self in a named
        // local, giving lambdas a variable they can capture.
        if (!isShared && childEmitter.ContainsInlineFunction(body, parameters))
        {
            childEmitter.EmitOpCode(OpCode.Self, loc);
            childEmitter.DeclareLocal(LexicalSelfSlot, loc);
            childEmitter._lexicalSelfName = LexicalSelfSlot;
        }
        // The preamble comes after the parameters are declared because it resolves each optional
        // parameter's slot by name.
        childEmitter.EmitOptionalPreamble(parameters, loc);
        foreach (var stmt in body)
        {
            childEmitter.EmitStatement(stmt);
        }
        // A constructor always returns the instance in local 0, whatever its body does. Every
        // other kind gets a default return appended for bodies that fall through.
        if (type == FunctionType.Constructor)
        {
            childEmitter.EmitGetLocal(0, loc); // 'this' is always local 0
            childEmitter.EmitOpCode(OpCode.Return, loc);
        }
        else
        {
            childEmitter.EmitDefaultReturn(returnType, loc, isArrayReturn);
        }

        // The child's errors are merged so the caller sees every error from the nested
        // compilation.
        _errors.AddRange(childEmitter._errors);
        var childFunc = childEmitter._function;
        var c = MakeConstant(childFunc, loc);
        EmitOpCode(OpCode.Closure, loc);
        EmitUInt16(c, loc);
        // Each upvalue is written as a flag byte, 1 when it captures an enclosing local and 0 for
        // an enclosing upvalue, followed by its slot.
        for (int i = 0; i < childFunc.UpvalueCount; i++)
        {
            EmitByte(childEmitter._upvalues[i].IsLocal ? (byte)1 : (byte)0, loc);
            EmitSlot(childEmitter._upvalues[i].Index, loc);
        }

        var methodDictName = methodDictKey;
        EmitOpCode(isShared ? OpCode.SharedMethod : OpCode.Method, loc);
        EmitUInt16(MakeConstant(methodDictName, loc), loc);

        // Module shared methods get a second closure over the same function constant, defined as
        // the global Qualified.Module.name so they can be called directly by that name.
        if (_currentModule != null && isShared)
        {
            EmitOpCode(OpCode.Closure, loc);
            EmitUInt16(c, loc);
            for (int i = 0; i < childFunc.UpvalueCount; i++)
            {
                EmitByte(childEmitter._upvalues[i].IsLocal ? (byte)1 : (byte)0, loc);
                EmitSlot(childEmitter._upvalues[i].Index, loc);
            }
            var moduleMethodName = $"{_currentModule.QualifiedName}.{name}";
            EmitOpCode(OpCode.DefineGlobal, loc);
            EmitUInt16(MakeConstant(moduleMethodName, loc), loc);
        }

        // An extension method is registered under its first parameter's type name, or Object when
        // untyped, pointing at the same method key.
        if (parameters.Count > 0 && parameters[0].IsExtends && _currentModule != null)
        {
            var extendedTypeName = parameters[0].TypeName?.Lexeme ?? "Object";
            EmitOpCode(OpCode.RegisterExtension, loc);
            EmitUInt16(MakeConstant(extendedTypeName, loc), loc);
            EmitUInt16(MakeConstant(methodDictName, loc), loc);
        }
    }

    /// <summary>
    /// Maps accessor and destructor names to readable forms, matching prefixes case-insensitively,
    /// and prefixes the class name when inside a class. For example, $get_Count in class Shape
    /// becomes Shape.Count (Get).
    /// </summary>
    private string GetCallableDisplayName(string name)
    {
        var simpleName = string.Equals(name, "$destructor", StringComparison.OrdinalIgnoreCase)
            ? "Destructor"
            : name.StartsWith("$get_", StringComparison.OrdinalIgnoreCase) ? name[5..] + " (Get)"
            : name.StartsWith("$set_", StringComparison.OrdinalIgnoreCase) ? name[5..] + " (Set)"
            : name;
        return _currentClass == null ? simpleName : $"{_currentClass.Name}.{simpleName}";
    }

    /// <summary>
    /// A lambda body is a single expression whose value is returned. It gets no parameter metadata,
    /// optional preamble or duplicate check, and its closure is left on the stack as the
    /// expression's value.
    /// </summary>
    public VoidReturn VisitInlineFunction(InlineFunctionExpression expr)
    {
        var childEmitter = new BytecodeEmitter(this, "<lambda>", expr.Parameters.Count, Telsaren.VM.BytecodeEmitter.FunctionType.Function);
        childEmitter.EmitProfileMethodEnter(expr.Location);

        foreach (var p in expr.Parameters)
        {
            childEmitter.DeclareLocal(p.Name.Lexeme, expr.Location);
        }

        childEmitter.EmitExpression(expr.Body);
        childEmitter.EmitOpCode(OpCode.Return, expr.Location);

        _errors.AddRange(childEmitter._errors);

        var childFunc = childEmitter._function;
        var c = MakeConstant(childFunc, expr.Location);

        EmitOpCode(OpCode.Closure, expr.Location);
        EmitUInt16(c, expr.Location);
        for (int i = 0; i < childFunc.UpvalueCount; i++)
        {
            EmitByte(childEmitter._upvalues[i].IsLocal ? (byte)1 : (byte)0, expr.Location);
            EmitSlot(childEmitter._upvalues[i].Index, expr.Location);
        }
        return VoidReturn.Instance;
    }

    /// <summary>
    /// MinArity counts parameters that are neither optional nor a param array. For example, (a,
    /// Optional b, ParamArray c) gives MinArity 1 with HasParamArray true.
    /// </summary>
    private static void SetFunctionMetadata(BytecodeEmitter childEmitter, List<Parameter> parameters)
    {
        int minArity = 0;
        bool hasParamArray = false;
        foreach (var p in parameters)
        {
            if (p.IsParamArray) hasParamArray = true;
            else if (!p.IsOptional) minArity++;
        }
        var fn = childEmitter._function;
        fn.MinArity = minArity;
        fn.HasParamArray = hasParamArray;
        // With no parameters, the name, type and flag arrays are left unset.
        if (parameters.Count > 0)
        {
            fn.ParameterNames = new string[parameters.Count];
            fn.ParameterTypeNames = new string[parameters.Count];
            fn.ParameterFlags = new byte[parameters.Count];
            for (int i = 0; i < parameters.Count; i++)
            {
                var p = parameters[i];
                fn.ParameterNames[i] = p.Name.Lexeme;
                fn.ParameterTypeNames[i] = p.TypeName.HasValue
                    ? childEmitter.TryGetCanonicalDeclaredTypeName(p.TypeName.Value) ?? p.TypeName.Value.Lexeme
                    : "Object";
                byte flags = 0;
                // Flag bits are 1 for optional, 2 for param array and 4 for ByRef, so an optional
                // ByRef parameter gets 5.
                if (p.IsOptional) flags |= 1;
                if (p.IsParamArray) flags |= 2;
                if (p.IsByRef) flags |= 4;
                fn.ParameterFlags[i] = flags;
            }
        }
    }

    /// <summary>
    /// Only a call with exactly one argument can be a cast. Resolved casts from type checking are
    /// used first. The fallback, a callee naming a known type, applies only when there is no
    /// type-check result or the expression is a scratch one.
    /// </summary>
    private bool TryGetCastTargetName(CallExpression expr, out string targetName)
    {
        targetName = "";
        if (expr.Arguments.Count != 1) return false;
        if (_typeCheckResult != null)
        {
            if (_typeCheckResult.ResolvedCasts.TryGetValue(expr, out var resolvedTarget))
            {
                targetName = resolvedTarget;
                return true;
            }

            // Only scratch expressions may use the type-name fallback below.
            if (!_scratchExpression)
                return false;
        }

        if (expr.Callee is not VariableExpression v) return false;
        if (!_knownTypes.Contains(v.Name.Lexeme)) return false;

        targetName = v.Name.Lexeme;
        return true;
    }

    /// <summary>
    /// An optional parameter at index i takes its default when fewer than i + 1 arguments arrived.
    /// For example, the third parameter's default runs when the call passes 0, 1 or 2 arguments.
    /// </summary>
    private void EmitOptionalPreamble(List<Parameter> parameters, SourceLocation loc)
    {
        for (int i = 0; i < parameters.Count; i++)
        {
            var p = parameters[i];
            // Parameters that are required, have no default, or do not resolve to a local are
            // skipped entirely.
            if (!p.IsOptional || p.DefaultValue == null) continue;
            var slot = ResolveLocal(p.Name.Lexeme);
            if (slot < 0) continue;
            int providedCount = i + 1;

            EmitOpCode(OpCode.GetArgCount, loc);
            EmitConstant((long)providedCount, loc);
            EmitOpCode(OpCode.Less, loc);

            // The jump passes over the default assignment unless the argument-count comparison is
            // true.
            int skipJump = EmitJump(OpCode.And, loc);

            EmitExpression(p.DefaultValue);
            // ByRef defaults are wrapped with MakeRef so the local holds a reference, as it would
            // for a passed ByRef argument.
            if (p.IsByRef) EmitOpCode(OpCode.MakeRef, loc);
            EmitOpCode(OpCode.SetLocal, loc);
            EmitSlot(slot, loc);
            EmitOpCode(OpCode.Pop, loc);

            PatchJump(skipJump);
        }
    }

    /// <summary>
    /// The scope bracket makes any locals declared by these statements end together at EndScope.
    /// </summary>
    private void EmitStatementList(List<Statement> statements, SourceLocation loc)
    {
        BeginScope();
        foreach (var stmt in statements)
        {
            EmitStatement(stmt);
        }
        EndScope(loc);
    }

    /// <summary>
    /// Each recorded exit jump is patched to land where code is being emitted at the moment of the
    /// call.
    /// </summary>
    private void PatchExitJumps(Telsaren.Compiler.LoopContext loop)
    {
        foreach (int jump in loop.ExitJumps)
        {
            PatchJump(jump);
        }
    }

    /// <summary>
    /// Continue jumps are patched the same way, so this must be called at the loop's continue
    /// target.
    /// </summary>
    private void PatchContinueJumps(Telsaren.Compiler.LoopContext loop)
    {
        foreach (int jump in loop.ContinueJumps)
        {
            PatchJump(jump);
        }
    }
    /// <summary>
    /// Nested array literals recurse with the element type unwrapped one level. Any element that is
    /// not a literal, duration constant or resolvable enum, colour, currency or duration default
    /// makes the whole array non-constant. An empty array counts as constant.
    /// </summary>
    private bool IsCompileTimeArrayLiteral(ArrayLiteralExpression array, Token elementTypeName)
    {
        foreach (var element in array.Elements)
        {
            if (element is ArrayLiteralExpression nested)
            {
                if (!IsCompileTimeArrayLiteral(nested, GetArrayElementTypeName(elementTypeName)))
                    return false;
                continue;
            }
            if (IsCompileTimeLiteral(element) ||
                (_typeCheckResult?.DurationConstants.TryGetValue(element, out _) ?? false) ||
                TryResolveEnumDefault(element, elementTypeName, out _) ||
                TryResolveColourDefault(element, out _) ||
                TryResolveCurrencyDefault(element) ||
                TryResolveDurationDefault(element))
                continue;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Array(Of Integer) becomes Integer, and Array(Of Array(Of X)) becomes Array(Of X). Any other
    /// name is returned unchanged. The prefix match ignores case, but the closing parenthesis must
    /// be exact.
    /// </summary>
    private static Token GetArrayElementTypeName(Token typeName)
    {
        var lexeme = typeName.Lexeme;
        if (lexeme.StartsWith("Array(Of ", StringComparison.OrdinalIgnoreCase) && lexeme.EndsWith(")"))
        {
            var elementName = lexeme.Substring("Array(Of ".Length, lexeme.Length - "Array(Of ".Length - 1).Trim();
            return new Token(Telsaren.Compiler.TokenType.Identifier, elementName, null, typeName.Location);
        }

        return typeName;
    }

    /// <summary>
    /// Accepts plain literals, Boolean values, Nothing and a minus applied directly to a literal. A
    /// negated variable or any other expression does not count.
    /// </summary>
    private static bool IsCompileTimeLiteral(Expression expr)
    {
        if (expr is LiteralExpression or BooleanExpression or NothingExpression)
            return true;
        if (expr is UnaryExpression { Operator.Type: Telsaren.Compiler.TokenType.Minus, Operand: LiteralExpression })
            return true;
        return false;
    }
}
