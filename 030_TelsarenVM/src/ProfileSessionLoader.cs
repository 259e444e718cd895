/*
 * Loads an assembly from a file path and finds the first concrete type in it that implements
 * IProfileSessionFactory. It creates that type through its parameterless constructor and returns
 * it, or immediately asks it for a session. Missing files, assemblies without such a type, and
 * failed creation are all reported as exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Telsaren.VM
{
    /// <summary>Loads a profile-session factory from a profiler assembly.</summary>
    public static class ProfileSessionLoader
    {
        public static IProfileSession Load(string assemblyPath)
            => LoadFactory(assemblyPath).Create();

        public static IProfileSessionFactory LoadFactory(string assemblyPath)
        {
            // A null, empty or whitespace path is reported as a missing file, the same as a path
            // that does not exist.
            if (string.IsNullOrWhiteSpace(assemblyPath) || !File.Exists(assemblyPath))
            {
                throw new FileNotFoundException(
                    "The Telsaren profiler assembly could not be found.", assemblyPath);
            }

            // The full path resolves a relative path against the current directory before loading.
            var assembly = Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
            // If several types qualify, the first one returned by GetTypes wins.
            var factoryType = assembly.GetTypes().FirstOrDefault(type =>
                !type.IsAbstract && typeof(IProfileSessionFactory).IsAssignableFrom(type));
            if (factoryType == null)
                throw new InvalidDataException("The profiler assembly does not contain a profile-session factory.");

            // Activator needs a public parameterless constructor and throws otherwise.
            return (IProfileSessionFactory)Activator.CreateInstance(factoryType)
                ?? throw new InvalidDataException("The profiler session factory could not be created.");
        }
    }
}
