using Telsaren.Runtime.Abstractions;
using System.Collections.Concurrent;

namespace Telsaren.Compiler;
