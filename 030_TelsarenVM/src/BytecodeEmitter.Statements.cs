/*
 * Compiles the statement forms of declarations and locking into bytecode. A lock guards its body
 * with a try region whose handler and finally both call Exit and rethrow. Subs and functions
 * become abstract-method stubs, class methods, or closures bound to a global or a local, depending
 * on the class context. A class declaration makes two passes over its members: it records member
 * metadata first and emits code second. During the second pass the class object stays on the
 * stack. Properties emit either getter and setter methods or a default value, followed by field
 * and metadata opcodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.VM;

public partial class BytecodeEmitter

{
    public VoidReturn VisitLock(LockStatement stmt)
    {
        // The outer scope owns the hidden $cs local. It is closed at the very end, after the
        // handler, so that both the normal path and the rethrow path can reach the lock object.
        BeginScope();
        EmitExpression(stmt.Expression);
        // No store is emitted here: the value the expression left on the stack becomes the $cs
        // slot. This is why the expression must be emitted before DeclareLocal.
        DeclareLocal("$cs", stmt.Location);
        int csSlot = ResolveLocal("$cs");

        EmitGetLocal(csSlot, stmt.Location);
        // Calls Enter on the lock object with a zero operand byte, then pops the call's result so
        // the stack only holds $cs again.
        EmitOpCode(OpCode.Invoke, stmt.Location);
        EmitUInt16(MakeConstant("Enter", stmt.Location), stmt.Location);
        EmitByte(0, stmt.Location);
        EmitOpCode(OpCode.Pop, stmt.Location);

        EmitOpCode(OpCode.Try, stmt.Location);
        // Two 0xFFFF placeholders follow Try, one for the handler offset and one for the finally
        // offset. Their positions are saved so they can be patched once the handler's start is
        // known.
        int handlerOffset = CurrentChunk.Count;
        EmitUInt16(0xFFFF, stmt.Location);
        int finallyOffset = CurrentChunk.Count;
        EmitUInt16(0xFFFF, stmt.Location);
        // Early exits from the body, such as a return or a loop exit, use this callback to emit
        // the Exit call before leaving. Without it, a jump out of the body would skip the release.
        // The loop count is recorded so that exits only unwind regions entered inside the current
        // loop nesting.
        _tryRegions.Push(new TryRegion(
            emitFinallyForEarlyExit: emitLocation =>
            {
                EmitGetLocal(csSlot, emitLocation);
                EmitOpCode(OpCode.Invoke, emitLocation);
                EmitUInt16(MakeConstant("Exit", emitLocation), emitLocation);
                EmitByte(0, emitLocation);
                EmitOpCode(OpCode.Pop, emitLocation);
            },
            handlerActive: true,
            loopCountAtEntry: _loops.Count));

        BeginScope();
        foreach (var bodyStmt in stmt.Body)
            EmitStatement(bodyStmt);
        EndScope(stmt.Location);

        // The region is popped before EndTry, so statements after the body no longer get the Exit
        // callback.
        _tryRegions.Pop();
        EmitOpCode(OpCode.EndTry, stmt.Location);
        EmitGetLocal(csSlot, stmt.Location);
        EmitOpCode(OpCode.Invoke, stmt.Location);
        EmitUInt16(MakeConstant("Exit", stmt.Location), stmt.Location);
        EmitByte(0, stmt.Location);
        EmitOpCode(OpCode.Pop, stmt.Location);
        // On the normal path, Exit has already run. This jump skips the rethrow handler that
        // follows.
        int bodyEndJump = EmitJump(OpCode.Jump, stmt.Location);

        int rethrowStart = CurrentChunk.Count;
        // Each offset is relative to its own operand position, and both point to the same handler.
        // For example, a handler operand at 40, a finally operand at 42 and a handler start at 90
        // give patched values of 50 and 48.
        CurrentChunk.PatchUInt16(handlerOffset, (ushort)(rethrowStart - handlerOffset));
        CurrentChunk.PatchUInt16(finallyOffset, (ushort)(rethrowStart - finallyOffset));

        BeginScope();
        // As with $cs, the local is declared without emitting a value. It names the stack slot
        // already present when the handler starts.
        DeclareLocal("$exception", stmt.Location);
        EmitGetLocal(csSlot, SourceLocation.None);
        EmitOpCode(OpCode.Invoke, SourceLocation.None);
        EmitUInt16(MakeConstant("Exit", SourceLocation.None), SourceLocation.None);
        EmitByte(0, SourceLocation.None);
        EmitOpCode(OpCode.Pop, SourceLocation.None);
        // The exception is pushed again before EndScope drops the $exception local, so a copy
        // stays on top for Throw after the lock is released.
        EmitGetLocal(ResolveLocal("$exception"), SourceLocation.None);
        EndScope(SourceLocation.None);
        EmitOpCode(OpCode.Throw, SourceLocation.None);

        PatchJump(bodyEndJump);
        EndScope(stmt.Location);

        return VoidReturn.Instance;
    }

    public VoidReturn VisitSubDeclaration(SubDeclaration stmt)
    {
        if (stmt.IsAbstract)
        {
            // An abstract member outside an abstract class, or outside any class, is reported and
            // nothing is emitted.
            if (_currentClass is null || !_currentClass.IsAbstract)
            {
                Error("Abstract methods can only be declared in abstract classes.", stmt);
                return VoidReturn.Instance;
            }
            // The signature key is either the override runtime name or
            // name/parameter-type-signature. Adding it to EmittedMethods doubles as the duplicate
            // check: Add returns false when the same key was already emitted in this class.
            string abstractSignature = OverrideRuntimeName(stmt)
                ?? $"{stmt.Name.Lexeme}/{BuildTypeSignature(stmt.Parameters)}";
            if (!_currentClass.EmittedMethods.Add(abstractSignature))
            {
                Error(BuildDuplicateMethodSignatureMessage(
                    _currentClass.Name, stmt.Name.Lexeme, stmt.Parameters), stmt.Name);
                return VoidReturn.Instance;
            }
            EmitOpCode(OpCode.AbstractMethod, stmt.Location);
            EmitUInt16(MakeConstant(abstractSignature, stmt.Location), stmt.Location);
            return VoidReturn.Instance;
        }

        if (_emittingTypeMemberDeclaration && _currentClass != null)
        {
            // Members of a class that is the current module's own class are always compiled as
            // shared methods, even without the Shared modifier.
            bool isShared = stmt.IsShared || (_currentModule != null && _currentClass?.Name == _currentModule.QualifiedName);
            if (isShared)
                EmitMethod(stmt.Name.Lexeme, stmt.Parameters, stmt.Body, FunctionType.SharedMethod, stmt.Location, isShared: true, runtimeName: OverrideRuntimeName(stmt), isAsync: stmt.IsAsync, typeParameters: stmt.TypeParameters);
            else
                EmitMethod(stmt.Name.Lexeme, stmt.Parameters, stmt.Body, FunctionType.Method, stmt.Location, runtimeName: OverrideRuntimeName(stmt), isAsync: stmt.IsAsync, typeParameters: stmt.TypeParameters);
        }
        else
        {
            // Outside a type-member context, the sub compiles as a free function with no return
            // type.
            EmitFunctionBody(stmt.Name.Lexeme, stmt.Parameters, stmt.Body, stmt.Location, isAsync: stmt.IsAsync, typeParameters: stmt.TypeParameters);
        }

        return VoidReturn.Instance;
    }

    public VoidReturn VisitFunctionDeclaration(FunctionDeclaration stmt)
    {
        if (stmt.IsAbstract)
        {
            // Same abstract handling as for subs: the class must be abstract, and the signature
            // key must be new in EmittedMethods.
            if (_currentClass is null || !_currentClass.IsAbstract)
            {
                Error("Abstract methods can only be declared in abstract classes.", stmt);
                return VoidReturn.Instance;
            }
            string abstractSignature = OverrideRuntimeName(stmt)
                ?? $"{stmt.Name.Lexeme}/{BuildTypeSignature(stmt.Parameters)}";
            if (!_currentClass.EmittedMethods.Add(abstractSignature))
            {
                Error(BuildDuplicateMethodSignatureMessage(
                    _currentClass.Name, stmt.Name.Lexeme, stmt.Parameters), stmt.Name);
                return VoidReturn.Instance;
            }
            EmitOpCode(OpCode.AbstractMethod, stmt.Location);
            EmitUInt16(MakeConstant(abstractSignature, stmt.Location), stmt.Location);
            return VoidReturn.Instance;
        }

        if (_emittingTypeMemberDeclaration && _currentClass is not null)
        {
            // A module's class forces shared, as it does for subs. Return type, array-return flag
            // and type parameters are passed through positionally after the named arguments.
            bool isShared = stmt.IsShared || (_currentModule != null && _currentClass?.Name == _currentModule.QualifiedName);
            if (isShared)
                EmitMethod(stmt.Name.Lexeme, stmt.Parameters, stmt.Body, FunctionType.SharedMethod, stmt.Location,
                    isShared: true, stmt.ReturnType, isAsync: stmt.IsAsync, isArrayReturn: stmt.IsArrayReturn, stmt.TypeParameters, OverrideRuntimeName(stmt));
            else
                EmitMethod(stmt.Name.Lexeme, stmt.Parameters, stmt.Body, FunctionType.Method, stmt.Location,
                    isShared: false, stmt.ReturnType, isAsync: stmt.IsAsync, isArrayReturn: stmt.IsArrayReturn, stmt.TypeParameters, OverrideRuntimeName(stmt));
        }
        else
        {
            // A free function keeps its declared return type, which EmitFunctionBody turns into
            // ReturnTypeName and uses for the default return.
            EmitFunctionBody(stmt.Name.Lexeme, stmt.Parameters, stmt.Body, stmt.Location, stmt.ReturnType, stmt.IsAsync, stmt.IsArrayReturn, stmt.TypeParameters);
        }
        return VoidReturn.Instance;
    }

    // Emit a function body by creating a new compiler scope
    private void EmitFunctionBody(string name, List<Parameter> parameters,
        List<Statement> body, SourceLocation loc, Token? returnType = null,
        bool isAsync = false, bool isArrayReturn = false, List<GenericTypeParameter>? typeParameters = null)
    {
        // Keyed by plain name, so a later overload with the same name replaces the earlier entry.
        _functionSignatures[name] = parameters;
        // The child emitter gets this emitter as its parent, which allows upvalues to be resolved
        // against the enclosing locals.
        var fnEmitter = new BytecodeEmitter(this, name, parameters.Count, FunctionType.Function);
        fnEmitter._isAsyncMethod = isAsync;
        if (isAsync) fnEmitter._function.IsAsync = true;
        fnEmitter.SetRuntimeGenericTypeParameters(typeParameters);

        // Declare parameters and capture IsByRef information
        foreach (var param in parameters)
        {
            // Parameters are declared first, in order, so they occupy the first local slots of the
            // function. ByRef parameters are also tracked by name for the child emitter.
            fnEmitter.DeclareLocal(param.Name.Lexeme, loc);
            if (param.IsByRef)
                fnEmitter._byRefLocals.Add(param.Name.Lexeme);
        }

        SetFunctionMetadata(fnEmitter, parameters);
        fnEmitter.EmitProfileMethodEnter(loc);

        if (returnType.HasValue)
        {
            // A canonical name from type checking takes priority. Otherwise an array return of
            // Integer is recorded as "Array(Of Integer)", and a plain return uses the lexeme as
            // written.
            string declaredReturn = TryGetCanonicalDeclaredTypeName(returnType.Value)
                ?? (isArrayReturn
                    ? "Array(Of " + returnType.Value.Lexeme + ")"
                    : returnType.Value.Lexeme);
            fnEmitter._function.ReturnTypeName = declaredReturn;
        }

        fnEmitter.EmitOptionalPreamble(parameters, loc);
        foreach (var s in body)
            fnEmitter.EmitStatement(s);

        // A default return is appended after the body, so control that falls off the end still
        // returns a value matching the declared type.
        fnEmitter.EmitDefaultReturn(returnType, loc, isArrayReturn);

        // Errors from the child emitter are merged into this emitter, so they are not lost when
        // the child is discarded.
        _errors.AddRange(fnEmitter._errors);
        var fn = fnEmitter._function;

        // Emit closure instructions
        var fnConstant = MakeConstant(fn, loc);
        EmitOpCode(OpCode.Closure, loc);
        EmitUInt16(fnConstant, loc);
        // Each upvalue emits one flag byte and one slot. The flag is 1 when it captures a local of
        // this emitter and 0 when it refers to one of this emitter's own upvalues.
        for (int i = 0; i < fn.UpvalueCount; i++)
        {
            EmitByte(fnEmitter._upvalues[i].IsLocal ? (byte)1 : (byte)0, loc);
            EmitSlot(fnEmitter._upvalues[i].Index, loc);
        }

        // Inside a block, the closure left on the stack becomes a local slot. At the top level, it
        // is bound to a global of the same name instead.
        if (_scopeDepth > 0)
        {
            // Inside a block scope — declare as a nested local function
            DeclareLocal(name, loc);
        }
        else
        {
            EmitOpCode(OpCode.DefineGlobal, loc);
            EmitUInt16(MakeConstant(name, loc), loc);

            // When type checking found more than one global overload, the closure is read back and
            // also defined under name/type-signature, so each overload keeps a distinct global.
            if (_typeCheckResult?.GlobalMethodSignatures.TryGetValue(name, out var globalOverloads) == true
                && globalOverloads.Count > 1)
            {
                EmitOpCode(OpCode.GetGlobal, loc);
                EmitUInt16(MakeConstant(name, loc), loc);
                EmitOpCode(OpCode.DefineGlobal, loc);
                EmitUInt16(MakeConstant(name + "/" + BuildTypeSignature(parameters), loc), loc);
            }
        }
    }

    /// <summary>
    /// Emits a member of a type declaration with the type-member flag set, so that
    /// function and sub declarations compile as methods of the current class.
    /// </summary>
    private void EmitTypeMemberDeclaration(Statement member)
    {
        // The flag is saved and restored in finally, so a nested type declaration or a thrown
        // exception cannot leave it set for statements outside this member.
        bool saved = _emittingTypeMemberDeclaration;
        _emittingTypeMemberDeclaration = true;
        try
        {
            EmitStatement(member);
        }
        finally
        {
            _emittingTypeMemberDeclaration = saved;
        }
    }

    public VoidReturn VisitClassDeclaration(ClassDeclaration stmt)
    {
        string name = stmt.Name.Lexeme;
        // The name is qualified by the enclosing container, and that qualified name is used for
        // the known-types set, the globals and the Class constant.
        string qualifiedName = QualifyTypeName(name, CurrentTypeContainerName);
        bool hasSuper = stmt.SuperClass.HasValue;

        _knownTypes.Add(qualifiedName);
        // The new context links to the previous one through Enclosing, so nested classes restore
        // their outer class when done.
        _currentClass = new ClassContext(qualifiedName, hasSuper, stmt.IsAbstract, _currentClass);

        // Each method is recorded under two keys: name/type-signature and name/parameter-count.
        // Shared and instance names go into separate sets, along with the arity range.
        void RecordMethod(string methodName, List<Parameter> parameters, bool isShared = false)
        {
            _currentClass.DeclaredMethods.Add($"{methodName}/{BuildTypeSignature(parameters)}");
            _currentClass.DeclaredMethodArity.Add($"{methodName}/{parameters.Count}");
            if (isShared)
                _currentClass.SharedMethodNames.Add(methodName);
            else
                _currentClass.DeclaredMethodNames.Add(methodName);
            RecordMethodArityRange(methodName, parameters, isShared);
        }

        // The first pass only fills metadata, before any member is emitted. This lets method
        // bodies refer to fields, properties and methods declared later in the class.
        foreach (var member in stmt.Members)
        {
            if (member is PropertyDeclaration prop)
            {
                if (prop.IsShared)
                {
                    if (prop.IsComputed)
                        _currentClass.SharedComputedProperties.Add(prop.Name.Lexeme);
                    else
                        _currentClass.SharedFields.Add(prop.Name.Lexeme);
                }
                else if (prop.IsComputed)
                    _currentClass.ComputedProperties.Add(prop.Name.Lexeme);
                else
                {
                    // Only plain instance fields record their declared type name. Computed and
                    // shared members do not.
                    _currentClass.DeclaredFields.Add(prop.Name.Lexeme);
                    _currentClass.DeclaredFieldTypes[prop.Name.Lexeme] = prop.TypeName.Lexeme;
                }
            }
            else if (member is ConstDeclaration constDecl)
            {
                // Constants are always Shared
                _currentClass.SharedFields.Add(constDecl.Name.Lexeme);
            }
            else if (member is FunctionDeclaration fn)
            {
                RecordMethod(fn.Name.Lexeme, fn.Parameters, isShared: fn.IsShared);
            }
            else if (member is SubDeclaration sub)
            {
                RecordMethod(sub.Name.Lexeme, sub.Parameters, isShared: sub.IsShared);
            }
        }

        // Enum members are pre-registered against the class's qualified name in a separate pass,
        // before any code is emitted.
        foreach (var member in stmt.Members)
        {
            if (member is EnumDeclaration en) PreRegisterEnumValues(en, qualifiedName);
        }

        EmitOpCode(OpCode.Class, stmt.Location);
        EmitUInt16(MakeConstant(qualifiedName, stmt.Location), stmt.Location);
        // Bit 0 of the flags byte marks the class as abstract. No other bits are set here.
        byte classFlags = 0;
        if (stmt.IsAbstract) classFlags |= 1;
        EmitByte(classFlags, stmt.Location);

        // Register class as global before methods are declared
        EmitOpCode(OpCode.DefineGlobal, stmt.Location);
        EmitUInt16(MakeConstant(qualifiedName, stmt.Location), stmt.Location);

        // Inside a module, the class is also stored as a property of the module object under its
        // short name. The final Pop discards the result of SetProperty.
        if (_currentModule != null)
        {
            EmitOpCode(OpCode.GetGlobal, stmt.Location);
            EmitUInt16(MakeConstant(_currentModule.QualifiedName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.GetGlobal, stmt.Location);
            EmitUInt16(MakeConstant(qualifiedName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.SetProperty, stmt.Location);
            EmitUInt16(MakeConstant(name, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.Pop, stmt.Location);
        }

        string superclassName;
        if (hasSuper)
        {
            // The resolved superclass name is preferred. Otherwise the generic arguments are
            // erased, so that "Base(Of T)" looks up the global "Base".
            superclassName = _typeCheckResult?.ResolvedSuperclassNames.TryGetValue(stmt, out string? resolvedSuperclassName) == true
                ? resolvedSuperclassName
                : EraseConstructedTypeName(stmt.SuperClass!.Value.Lexeme);
            EmitOpCode(OpCode.GetGlobal, stmt.Location);
            EmitUInt16(MakeConstant(superclassName, stmt.Location), stmt.Location);

            // The superclass value pushed just before becomes a scoped local named super for the
            // member bodies. The scope is closed after the members are emitted.
            BeginScope();
            DeclareLocal("super", stmt.Location);

            EmitOpCode(OpCode.GetGlobal, stmt.Location);
            EmitUInt16(MakeConstant(qualifiedName, stmt.Location), stmt.Location);
            EmitOpCode(OpCode.Inherit, stmt.Location);
        }

        // The class stays on the stack while interfaces and members are emitted. Member opcodes
        // rely on it, and it is popped after the members.
        EmitOpCode(OpCode.GetGlobal, stmt.Location);
        EmitUInt16(MakeConstant(qualifiedName, stmt.Location), stmt.Location);

        if (stmt.Interfaces is not null)
        {
            IReadOnlyList<string>? resolvedInterfaces = null;
            _typeCheckResult?.ResolvedImplementedInterfaces.TryGetValue(stmt, out resolvedInterfaces);
            for (int i = 0; i < stmt.Interfaces.Count; i++)
            {
                var iface = stmt.Interfaces[i];
                // Interfaces are matched to resolved names by index. When the resolved list is
                // missing or shorter, the written lexeme is used.
                string interfaceName = resolvedInterfaces != null && i < resolvedInterfaces.Count
                    ? resolvedInterfaces[i]
                    : iface.Lexeme;
                EmitOpCode(OpCode.GetGlobal, stmt.Location);
                EmitUInt16(MakeConstant(interfaceName, stmt.Location), stmt.Location);
                EmitOpCode(OpCode.Implement, stmt.Location);
            }
        }

        foreach (var member in stmt.Members)
        {
            EmitTypeMemberDeclaration(member);
        }

        EmitOpCode(OpCode.Pop, stmt.Location);

        // Only a class with a superclass opened the scope holding super, so only that case closes
        // one.
        if (hasSuper) 
        {
            EndScope(stmt.Location);
        }

        // Restores the enclosing class context, or null for a top-level class.
        _currentClass = _currentClass.Enclosing;
        return VoidReturn.Instance;
    }

    private static string EraseConstructedTypeName(string typeName)
    {
        // Case-insensitive search. "List(Of Integer)" becomes "List", "Dictionary(Of K, V)"
        // becomes "Dictionary", and a name without "(Of " is returned unchanged.
        int index = typeName.IndexOf("(Of ", StringComparison.OrdinalIgnoreCase);
        return index >= 0 ? typeName.Substring(0, index) : typeName;
    }

    private string GetRuntimeTypeName(VariableExpression typeNameExpression)
    {
        // Prefers the name resolved by type checking for this exact expression, and falls back to
        // the erased lexeme.
        return _typeCheckResult?.ResolvedTypeNames.TryGetValue(typeNameExpression, out string? resolved) == true
            ? resolved
            : EraseConstructedTypeName(typeNameExpression.Name.Lexeme);
    }

    public VoidReturn VisitConstructorDeclaration(ConstructorDeclaration stmt)
    {
        // Constructors compile as a method named "Constructor" in the current class context.
        EmitMethod("Constructor", stmt.Parameters, stmt.Body,
                   FunctionType.Constructor, stmt.Location);
        return VoidReturn.Instance;
    }

    public VoidReturn VisitDestructorDeclaration(DestructorDeclaration stmt)
    {
        if (_currentClass is null)
        {
            Error("Destructor can only be declared inside a class.", stmt);
            return VoidReturn.Instance;
        }

        // A destructor is a parameterless method under the hidden name $destructor. Outside a
        // class it is reported, and nothing is emitted.
        EmitMethod("$destructor", new List<Parameter>(), stmt.Body,
                   FunctionType.Destructor, stmt.Location);
        return VoidReturn.Instance;
    }

    public VoidReturn VisitPropertyDeclaration(PropertyDeclaration stmt)
    {
        RecordReferencedType(stmt.TypeName);
        // A computed property stores no field. It emits only its accessor methods, under the
        // hidden names $get_Name and $set_Name.
        if (stmt.IsComputed)
        {
            bool isShared = stmt.IsShared || (_currentModule != null && _currentClass?.Name == _currentModule.QualifiedName);
            // The setter below reuses this function type, so both accessors are shared together,
            // or neither is.
            var getterType = isShared ? FunctionType.SharedMethod : FunctionType.ComputedPropertyGetter;

            if (stmt.GetBody is not null)
            {
                EmitMethod("$get_" + stmt.Name.Lexeme,
                    new List<Parameter>(),
                    stmt.GetBody, getterType, stmt.Location,
                    isShared: isShared,
                    returnType: stmt.TypeName);
            }

            if (stmt.SetBody is not null)
            {
                // The setter gets one synthesized parameter named value, with the property's type
                // and array flag.
                var valueParam = new Parameter(
                    new Token(TokenType.Identifier, "value", null, stmt.Location),
                    stmt.TypeName, null, false, false, false, false, stmt.IsArray);
                EmitMethod("$set_" + stmt.Name.Lexeme,
                    new List<Parameter> { valueParam },
                    stmt.SetBody, getterType, stmt.Location,
                    isShared: isShared);
            }

            return VoidReturn.Instance;
        }

        if (stmt.Initializer is not null)
        {
            // Each accepted initializer form leaves exactly one value on the stack for the
            // following DeclareField or DeclareSharedField.
            if (IsCompileTimeLiteral(stmt.Initializer))
            {
                EmitExpression(stmt.Initializer);
            }
            else if (_typeCheckResult?.DurationConstants.ContainsKey(stmt.Initializer) == true)
            {
                EmitExpression(stmt.Initializer);
            }
            else if (stmt.Initializer is ArrayLiteralExpression arrInit
                     && IsCompileTimeArrayLiteral(arrInit,
                         stmt.IsArray ? stmt.TypeName : GetArrayElementTypeName(stmt.TypeName)))
            {
                EmitExpression(stmt.Initializer);
            }
            else if (TryResolveEnumDefault(stmt.Initializer, stmt.TypeName, out var enumVal))
            {
                // Enum defaults are emitted as the resolved constant value, not as the
                // member-access expression.
                EmitConstant(enumVal, stmt.Initializer.Location);
            }
            else if (TryResolveColourDefault(stmt.Initializer, out _))
            {
                EmitExpression(stmt.Initializer);
            }
            else if (TryResolveCurrencyDefault(stmt.Initializer))
            {
                EmitExpression(stmt.Initializer);
            }
            else if (TryResolveDurationDefault(stmt.Initializer))
            {
                EmitExpression(stmt.Initializer);
            }
            else
            {
                Error("Property default values must be literals, enum members, or named constants. Use the Constructor to initialize this property.", stmt.Initializer);
                // After the error, Nothing is pushed so that the field declaration below still
                // finds a value and the stack stays balanced.
                EmitOpCode(OpCode.Nothing, stmt.Location);
            }
        }
        else if (stmt.IsArray || IsArrayTypeName(stmt.TypeName))
        {
            // An array property without an initializer starts as an empty array with an element
            // count of 0.
            EmitOpCode(OpCode.Array, stmt.Location);
            EmitUInt16(0, stmt.Location);
        }
        else
        {
            EmitDefaultValueForType(stmt.TypeName, stmt.Location);
        }

        // A module's class makes every property a shared field, as it does for methods.
        if (stmt.IsShared || (_currentModule != null && _currentClass?.Name == _currentModule.QualifiedName))
        {
            EmitOpCode(OpCode.DeclareSharedField, stmt.Location);
        }
        else
        {
            EmitOpCode(OpCode.DeclareField, stmt.Location);
        }
        EmitUInt16(MakeConstant(stmt.Name.Lexeme, stmt.Location), stmt.Location);

        // The metadata type follows the same rule as function return types: the canonical name if
        // there is one, otherwise "Array(Of T)" for arrays, otherwise the lexeme.
        string metadataType = TryGetCanonicalDeclaredTypeName(stmt.TypeName)
            ?? (stmt.IsArray
                ? "Array(Of " + stmt.TypeName.Lexeme + ")"
                : stmt.TypeName.Lexeme);
        EmitOpCode(OpCode.FieldTypeMeta, stmt.Location);
        EmitUInt16(MakeConstant(stmt.Name.Lexeme, stmt.Location), stmt.Location);
        EmitUInt16(MakeConstant(metadataType, stmt.Location), stmt.Location);

        EmitOpCode(OpCode.PropertyMeta, stmt.Location);
        EmitUInt16(MakeConstant(stmt.Name.Lexeme, stmt.Location), stmt.Location);
        // Flag bits: 1 is readonly and 2 is debugger-hidden. A readonly hidden property emits 3.
        EmitByte((byte)((stmt.IsReadonly ? 1 : 0) | (stmt.IsDebuggerHidden ? 2 : 0)), stmt.Location);

        return VoidReturn.Instance;
    }

    /// <summary>
    /// A missing token is not an array type. Only "Array" itself or a name starting with "Array(Of
    /// " matches, ignoring case.
    /// </summary>
    private static bool IsArrayTypeName(Token? typeName)
        => typeName.HasValue
            && (string.Equals(typeName.Value.Lexeme, "Array", StringComparison.OrdinalIgnoreCase)
                || typeName.Value.Lexeme.StartsWith("Array(Of ", StringComparison.OrdinalIgnoreCase));
}
