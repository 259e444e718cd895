using System.Collections.Frozen;

namespace Telsaren.Compiler;
