namespace Telsaren.Compiler.Emit;
