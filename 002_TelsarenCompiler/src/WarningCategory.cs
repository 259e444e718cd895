/*
 * Names the categories a compiler warning can belong to, from unused declarations and unreachable
 * code to async, cast, naming, documentation and deprecation checks.
 */
namespace Telsaren.Compiler;

public enum WarningCategory
{
    UnusedVariable,
    UnreachableCode,
    AsyncWithoutAwait,
    AsyncCallNotAwaited,
    UnusedParameter,
    SelfAssignment,
    ComputedPropertySelfAssignment,
    EmptyComputedPropertyAccessor,
    ConditionAlwaysTrue,
    EmptyBlock,
    UnusedPrivateMethod,
    ShadowedVariable,
    UnnecessaryCast,
    UnusedField,
    MethodCanBeSub,
    IntegerDivisionTruncation,
    ExceptionSubclassName,
    RedundantInterfaceImplementation,
    UnusedConstant,
    MethodComplexity,
    MissingDescriptionMethodsAndEvents,
    MissingDescriptionPropertiesAndConstants,
    DeprecatedApi
}
