/*
 * Keeps a lock-guarded, case-insensitive catalog of built-in types, their member overloads, global
 * function overloads, interfaces, base-type names, deprecations and construct/inherit flags.
 * Registration methods add entries lazily: adding a member creates its type entry, and every
 * overload is appended rather than replaced. Lookups return fresh lists, arrays or sets built
 * inside the lock, so callers can iterate or change them without touching the shared state.
 * Inherited views (GetAllMembers, GetEvents) walk TypeSymbol.Parent links, which are separate from
 * the base names stored through SetTypeBaseName. A fixed name set answers global-function
 * membership tests on its own, apart from what has been registered.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

namespace Telsaren.Compiler
{
    /// <summary>
    /// Mutable in-memory catalog of built-in types, their members and global functions.
    /// </summary>
    public class BuiltInTypeRegistry : IBuiltInApiCatalog
    {
        /// <summary>
        /// Single monitor for every collection below. C# locks are re-entrant, so methods that
        /// already hold it can call EnsureType, which takes it again on the same thread without
        /// deadlocking.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Holds only the exceptions: a type absent from either set counts as constructible or
        /// inheritable, even if it was never registered.
        /// </summary>
        private readonly HashSet<string> _nonConstructibleTypes = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _nonInheritableTypes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Type name to member name to the overload list for that name. Having a key here is what
        /// makes HasType true. One name's list may mix kinds, such as a method and a property,
        /// which is why SetPropertyReadonly filters by Kind.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<MemberDescriptor>>> _members = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Function name to overloads in registration order. GetGlobalFunction returns index 0, so
        /// the first registration wins.
        /// </summary>
        private readonly Dictionary<string, List<MemberDescriptor>> _globalFunctions = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<string>> _builtInInterfaces = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _typeBaseNames = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DeprecationInfo> _typeDeprecations = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Process-wide shared registry; all state is per instance, so a separately constructed
        /// registry shares nothing with it.
        /// </summary>
        public static readonly BuiltInTypeRegistry Instance = new();

        /// <summary>
        /// Fixed list consulted by IsBuiltInGlobalFunction and ContainsGlobalFunction. Functions
        /// added through RegisterGlobalFunction do not appear here, and names here need no
        /// registered overload.
        /// </summary>
        private static readonly HashSet<string> BuiltInGlobalFunctionNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "Print",
            "Input",
            "Chr",
            "Asc",
            "MessageBox",
            "CurrentMethodName",
            "TypeOf",
            "HasMethod",
            "HasProperty",
            "GetProperty",
            "SetProperty",
            "Invoke",
            "Localise"
        };

        /// <summary>
        /// Records both flags at once and also registers the type. Passing true removes the type
        /// from the exception set and false adds it, so repeated calls just leave the latest
        /// values.
        /// </summary>
        public void SetTypeCapabilities(string typeName, bool constructible, bool inheritable)
        {
            lock (_gate)
            {
                EnsureType(typeName);
                if (constructible) _nonConstructibleTypes.Remove(typeName);
                else _nonConstructibleTypes.Add(typeName);
                if (inheritable) _nonInheritableTypes.Remove(typeName);
                else _nonInheritableTypes.Add(typeName);
            }
        }


        public bool CanConstructType(string typeName)
        {
            lock (_gate)
                return !_nonConstructibleTypes.Contains(typeName);
        }

        public bool CanInheritType(string typeName)
        {
            lock (_gate)
                return !_nonInheritableTypes.Contains(typeName);
        }

        public static bool IsBuiltInGlobalFunction(string name) =>
            BuiltInGlobalFunctionNames.Contains(name);

        /// <summary>
        /// Answers from the fixed name set, not from _globalFunctions, so it can return false for a
        /// name that GetGlobalFunction resolves.
        /// </summary>
        public bool ContainsGlobalFunction(string functionName) =>
            BuiltInGlobalFunctionNames.Contains(functionName);

        /// <summary>
        /// True either for a name TypeSymbol.FromBuiltInName recognises (non-null result) or for
        /// one registered here. HasType alone checks only the registry.
        /// </summary>
        public bool ContainsType(string typeName) =>
            TypeSymbol.FromBuiltInName(typeName) is not null ||
            HasType(typeName);

        /// <summary>
        /// Passes this mutable instance to BuiltInApiCatalog's constructor.
        /// </summary>
        public BuiltInApiCatalog ToImmutableCatalog() => new(this);

        /// <summary>
        /// Appends a new overload without checking for an existing one of the same signature.
        /// Registering the same parameters twice therefore leaves two entries.
        /// </summary>
        public void RegisterGlobalFunction(
            string functionName,
            List<ParameterDescriptor> parameters,
            TypeSymbol returnType,
            string? description = null,
            DeprecationInfo? deprecation = null)
        {
            MemberDescriptor descriptor = new()
            {
                Name = functionName,
                Kind = MemberDescriptorKind.Method,
                Type = returnType,
                Parameters = parameters,
                Description = description,
                Deprecation = deprecation
            };

            lock (_gate)
            {
                if (!_globalFunctions.TryGetValue(functionName, out List<MemberDescriptor>? overloads))
                {
                    overloads = [];
                    _globalFunctions[functionName] = overloads;
                }

                overloads.Add(descriptor);
            }
        }

        public IReadOnlyList<MemberDescriptor> GetGlobalFunctionOverloads(string functionName)
        {
            lock (_gate)
            {
                if (!_globalFunctions.TryGetValue(functionName, out List<MemberDescriptor>? overloads))
                    return Array.Empty<MemberDescriptor>();
                // Copies the list so the caller can iterate after the lock is released while other
                // threads keep registering.
                return overloads.ToList();
            }
        }

        public MemberDescriptor? GetGlobalFunction(string functionName)
        {
            lock (_gate)
            {
                if (!_globalFunctions.TryGetValue(functionName, out List<MemberDescriptor>? overloads) || overloads.Count == 0)
                    return null;
                return overloads[0];
            }
        }

        public IEnumerable<string> GetRegisteredGlobalFunctionNames()
        {
            lock (_gate)
            {
                // Snapshot array of names taken under the lock; later registrations don't show up
                // in it.
                return _globalFunctions.Keys.ToArray();
            }
        }

        /// <summary>
        /// Null typeParameters become an empty list, and a non-null one is copied with ToList.
        /// AddDescriptor creates the type entry if the type was never ensured.
        /// </summary>
        public void RegisterMethod(
            string typeName,
            string methodName,
            List<ParameterDescriptor> parameters,
            TypeSymbol returnType,
            bool isShared = false,
            string? description = null,
            string? declaredReturnTypeName = null,
            List<GenericTypeParameter>? typeParameters = null,
            DeprecationInfo? deprecation = null,
            bool allowsAsyncOverride = false)
        {
            MemberDescriptor descriptor = new()
            {
                Name = methodName,
                Kind = MemberDescriptorKind.Method,
                Type = returnType,
                DeclaredReturnTypeName = declaredReturnTypeName,
                Parameters = parameters,
                TypeParameters = typeParameters?.ToList() ?? [],
                IsShared = isShared,
                AllowsAsyncOverride = allowsAsyncOverride,
                Description = description,
                Deprecation = deprecation
            };
            AddDescriptor(typeName, methodName, descriptor);
        }

        /// <summary>
        /// Registers an event on the given type.
        /// </summary>
        public void RegisterEvent(
            string typeName,
            string eventName,
            List<ParameterDescriptor> parameters,
            TypeSymbol? returnType = null,
            string? description = null,
            DeprecationInfo? deprecation = null)
        {
            // A null returnType is stored as TypeSymbol.Void, so event descriptors always carry a
            // type.
            MemberDescriptor descriptor = new()
            {
                Name = eventName,
                Kind = MemberDescriptorKind.Event,
                Type = returnType ?? TypeSymbol.Void,
                Parameters = parameters,
                Description = description,
                Deprecation = deprecation
            };

            AddDescriptor(typeName, eventName, descriptor);
        }

        /// <summary>
        /// Collects events from the type and then each Parent in turn, with no de-duplication by
        /// name. If Button and its parent both register "Click", both descriptors are returned, the
        /// Button one first.
        /// </summary>
        public IReadOnlyList<MemberDescriptor> GetEvents(TypeSymbol type)
        {
            lock (_gate)
            {
                List<MemberDescriptor> events = [];

                for (TypeSymbol? current = type; current != null; current = current.Parent)
                {
                    if (_members.TryGetValue(current.Name, out Dictionary<string, List<MemberDescriptor>>? typeMembers))
                    {
                        foreach (List<MemberDescriptor> memberGroup in typeMembers.Values)
                        {
                            foreach (MemberDescriptor member in memberGroup)
                            {
                                if (member.Kind == MemberDescriptorKind.Event)
                                    events.Add(member);
                            }
                        }
                    }
                }

                return events;
            }
        }

        /// <summary>
        /// Properties default to read-only. Setters have to be enabled explicitly here or later
        /// through SetPropertyReadonly.
        /// </summary>
        public void RegisterProperty(
            string typeName,
            string propertyName,
            TypeSymbol type,
            bool isReadonly = true,
            bool isShared = false,
            string? description = null,
            DeprecationInfo? deprecation = null,
            TypeSymbol? additionalSetterInputType = null)
        {
            MemberDescriptor descriptor = new()
            {
                Name = propertyName,
                Kind = MemberDescriptorKind.Property,
                Type = type,
                IsReadonly = isReadonly,
                AdditionalSetterInputType = additionalSetterInputType,
                IsShared = isShared,
                Description = description,
                Deprecation = deprecation
            };
            AddDescriptor(typeName, propertyName, descriptor);
        }

        /// <summary>
        /// Does nothing when the type or member name is missing. Only the type's own dictionary is
        /// touched, so a property inherited from a parent type keeps its flag.
        /// </summary>
        public void SetPropertyReadonly(string typeName, string propertyName, bool isReadonly)
        {
            lock (_gate)
            {
                if (!_members.TryGetValue(typeName, out var typeMembers))
                    return;
                if (!typeMembers.TryGetValue(propertyName, out var overloads))
                    return;

                // Patch all Property descriptors for this name in the type's own dictionary.
                for (int i = 0; i < overloads.Count; i++)
                {
                    // Each property descriptor is replaced by a new one built from the fields
                    // listed below, with only IsReadonly taking the new value. Lists that earlier
                    // lookups copied out still hold the old descriptor objects.
                    MemberDescriptor d = overloads[i];
                    // Other kinds that share the name, such as a method, are left as they are.
                    if (d.Kind != MemberDescriptorKind.Property)
                        continue;
                    overloads[i] = new MemberDescriptor
                    {
                        Name = d.Name,
                        Kind = d.Kind,
                        Type = d.Type,
                        DeclaredReturnTypeName = d.DeclaredReturnTypeName,
                        Parameters = d.Parameters,
                        TypeParameters = d.TypeParameters,
                        Access = d.Access,
                        IsShared = d.IsShared,
                        IsAbstract = d.IsAbstract,
                        IsComputed = d.IsComputed,
                        IsGetterEmpty = d.IsGetterEmpty,
                        IsSetterEmpty = d.IsSetterEmpty,
                        IsReadonly = isReadonly,
                        AdditionalSetterInputType = d.AdditionalSetterInputType,
                        IsArrayReturn = d.IsArrayReturn,
                        Description = d.Description,
                        Deprecation = d.Deprecation,
                    };
                }
            }
        }

        /// <summary>
        /// Own members only, with every overload of every name flattened. Parent types are not
        /// consulted; GetAllMembers covers those.
        /// </summary>
        public IReadOnlyList<MemberDescriptor> GetMembers(string typeName)
        {
            lock (_gate)
            {
                if (!_members.TryGetValue(typeName, out Dictionary<string, List<MemberDescriptor>>? typeMembers))
                    return Array.Empty<MemberDescriptor>();
                List<MemberDescriptor> result = [];
                foreach (List<MemberDescriptor> group in typeMembers.Values)
                    result.AddRange(group);
                return result;
            }
        }

        public MemberDescriptor? GetMember(string typeName, string memberName, bool preferShared = false)
        {
            lock (_gate)
            {
                if (!_members.TryGetValue(typeName, out Dictionary<string, List<MemberDescriptor>>? typeMembers))
                    return null;
                if (!typeMembers.TryGetValue(memberName, out List<MemberDescriptor>? overloads))
                    return null;
                if (overloads.Count == 0)
                    return null;
                // With preferShared the first IsShared overload is returned. If none is shared, it
                // falls back to the first overload, which may be an instance member.
                if (preferShared)
                {
                    foreach (MemberDescriptor m in overloads)
                        if (m.IsShared) return m;
                }
                return overloads[0];
            }
        }

        public IReadOnlyList<MemberDescriptor> GetMemberOverloads(string typeName, string memberName)
        {
            lock (_gate)
            {
                if (!_members.TryGetValue(typeName, out Dictionary<string, List<MemberDescriptor>>? typeMembers))
                    return Array.Empty<MemberDescriptor>();
                if (!typeMembers.TryGetValue(memberName, out List<MemberDescriptor>? overloads))
                    return Array.Empty<MemberDescriptor>();
                return overloads.ToList();
            }
        }

        /// <summary>
        /// Walks from the type up through Parent, and the first level that declares a name hides
        /// every overload of that name further up. Example: Child declares one "Show" and Base
        /// declares two; only Child's single "Show" is returned.
        /// </summary>
        public IReadOnlyList<MemberDescriptor> GetAllMembers(TypeSymbol type)
        {
            lock (_gate)
            {
                HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
                List<MemberDescriptor> result = [];

                for (TypeSymbol? current = type; current != null; current = current.Parent)
                {
                    if (_members.TryGetValue(current.Name, out Dictionary<string, List<MemberDescriptor>>? typeMembers))
                    {
                        foreach ((string name, List<MemberDescriptor> overloads) in typeMembers)
                        {
                            if (seen.Add(name))
                                result.AddRange(overloads);
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Registry-only check; built-in names known to TypeSymbol but never ensured here return
        /// false.
        /// </summary>
        public bool HasType(string typeName)
        {
            lock (_gate)
            {
                return _members.ContainsKey(typeName);
            }
        }

        /// <summary>
        /// Ensures an allowed main type exists, optionally marking it deprecated.
        /// Does not add any members — safe to call repeatedly without overwriting members.
        /// </summary>
        public void EnsureType(string typeName, DeprecationInfo? deprecation = null)
        {
            // An existing member dictionary is kept, so repeated calls never drop registered
            // members. A null deprecation leaves any earlier one in place rather than clearing it.
            lock (_gate)
            {
                if (!_members.ContainsKey(typeName))
                    _members[typeName] = new Dictionary<string, List<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);

                if (deprecation != null)
                    _typeDeprecations[typeName] = deprecation;
            }
        }

        /// <summary>
        /// An empty or whitespace base name removes the stored base instead of storing it. These
        /// names are separate from the TypeSymbol.Parent chain that GetAllMembers and GetEvents
        /// walk.
        /// </summary>
        public void SetTypeBaseName(string typeName, string baseTypeName)
        {
            lock (_gate)
            {
                EnsureType(typeName);
                if (string.IsNullOrWhiteSpace(baseTypeName))
                    _typeBaseNames.Remove(typeName);
                else
                    _typeBaseNames[typeName] = baseTypeName;
            }
        }

        public string? GetTypeBaseName(string typeName)
        {
            lock (_gate)
            {
                return _typeBaseNames.GetValueOrDefault(typeName);
            }
        }

        /// <summary>
        /// Overwrites any earlier deprecation for the type and makes sure the type exists.
        /// </summary>
        public void RegisterTypeDeprecation(string typeName, DeprecationInfo deprecation)
        {
            lock (_gate)
            {
                EnsureType(typeName);
                _typeDeprecations[typeName] = deprecation;
            }
        }

        public DeprecationInfo? GetTypeDeprecation(string typeName)
        {
            lock (_gate)
            {
                return _typeDeprecations.TryGetValue(typeName, out DeprecationInfo? info) ? info : null;
            }
        }

        public IEnumerable<string> GetRegisteredTypeNames()
        {
            lock (_gate)
            {
                return _members.Keys.ToArray();
            }
        }

        /// <summary>
        /// Unlike the other registration methods, this one does not call EnsureType, so a type can
        /// have interfaces while HasType is still false. Adding the same interface twice is
        /// absorbed by the set.
        /// </summary>
        public void RegisterInterface(string typeName, string interfaceName)
        {
            lock (_gate)
            {
                if (!_builtInInterfaces.TryGetValue(typeName, out HashSet<string>? interfaces))
                {
                    interfaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _builtInInterfaces[typeName] = interfaces;
                }
                interfaces.Add(interfaceName);
            }
        }

        /// <summary>
        /// Always returns a new case-insensitive set: a copy of the stored interfaces, or an empty
        /// one when the type has none.
        /// </summary>
        public IReadOnlySet<string> GetInterfaces(string typeName)
        {
            lock (_gate)
            {
                if (_builtInInterfaces.TryGetValue(typeName, out HashSet<string>? interfaces))
                    return new HashSet<string>(interfaces, StringComparer.OrdinalIgnoreCase);
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Shared path for methods, events and properties. It creates the type and member-name
        /// entries on first use, then appends, so overload order follows registration order.
        /// </summary>
        private void AddDescriptor(string typeName, string memberName, MemberDescriptor descriptor)
        {
            lock (_gate)
            {
                if (!_members.TryGetValue(typeName, out Dictionary<string, List<MemberDescriptor>>? typeMembers))
                {
                    typeMembers = new Dictionary<string, List<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
                    _members[typeName] = typeMembers;
                }

                if (!typeMembers.TryGetValue(memberName, out List<MemberDescriptor>? overloads))
                {
                    overloads = [];
                    typeMembers[memberName] = overloads;
                }

                overloads.Add(descriptor);
            }
        }

        public bool TryGetMembers(string typeName, string memberName, out IReadOnlyList<MemberDescriptor> members)
        {
            lock (_gate)
            {
                if (_members.TryGetValue(typeName, out Dictionary<string, List<MemberDescriptor>>? typeMembers) &&
                    typeMembers.TryGetValue(memberName, out List<MemberDescriptor>? overloads))
                {
                    // Copies the overloads so the out value stays stable after the lock is
                    // released.
                    members = overloads.ToList();
                    return true;
                }
                members = Array.Empty<MemberDescriptor>();
                return false;
            }
        }

        public bool TryGetAllMembers(string typeName, out IReadOnlyDictionary<string, List<MemberDescriptor>> members)
        {
            lock (_gate)
            {
                if (_members.TryGetValue(typeName, out Dictionary<string, List<MemberDescriptor>>? typeMembers))
                {
                    // Copies the dictionary and each overload list. Changing the returned lists
                    // does not affect the registry, though the descriptor objects themselves are
                    // shared.
                    members = typeMembers.ToDictionary(
                        pair => pair.Key,
                        pair => pair.Value.ToList(),
                        StringComparer.OrdinalIgnoreCase);
                    return true;
                }
                // On a miss the out value is an empty case-insensitive dictionary rather than
                // null, so callers can read it without a null check.
                members = new Dictionary<string, List<MemberDescriptor>>(StringComparer.OrdinalIgnoreCase);
                return false;
            }
        }
    }
}
