namespace Telsaren.Compiler;
