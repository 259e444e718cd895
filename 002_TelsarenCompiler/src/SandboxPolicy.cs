using Telsaren.Runtime.Abstractions;
using System.Collections.Immutable;

namespace Telsaren.Compiler;
