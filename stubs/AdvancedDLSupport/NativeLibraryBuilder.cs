// Stand-in for the AdvancedDLSupport library (no registry serves it): NativeLibraryBuilder.ActivateInterface
// loads a native library and returns an object whose interface methods call the library's exports of
// the same names (cdecl), through a type built at run time. Only the members Renvinex.Utilities calls.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace AdvancedDLSupport
{
    /// <summary>
    /// Binds interfaces to native libraries.
    /// </summary>
    public sealed class NativeLibraryBuilder
    {
        private static readonly ConcurrentDictionary<(Type, string), object> Cache = new ConcurrentDictionary<(Type, string), object>();

        /// <summary>
        /// Loads the library (by file name or path; the usual search path applies) and returns an
        /// implementation of <typeparamref name="TInterface"/> whose methods call the exports named
        /// like them.
        /// </summary>
        /// <exception cref="DllNotFoundException">The library cannot be loaded.</exception>
        /// <exception cref="EntryPointNotFoundException">A method has no export.</exception>
        public TInterface ActivateInterface<TInterface>(string libraryPath) where TInterface : class
        {
            Type interfaceType = typeof(TInterface);
            if (!interfaceType.IsInterface)
            {
                throw new ArgumentException("An interface type is required", nameof(TInterface));
            }
            return (TInterface)Cache.GetOrAdd((interfaceType, libraryPath), key => Build(key.Item1, key.Item2));
        }

        private static object Build(Type interfaceType, string libraryPath)
        {
            IntPtr library = NativeLibrary.Load(libraryPath, interfaceType.Assembly, null);

            var assemblyName = new AssemblyName("AdvancedDLSupport.Bindings." + interfaceType.Name + "." + Guid.NewGuid().ToString("N"));
            AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
            // Lets the generated type implement an interface that is internal to its assembly.
            assemblyBuilder.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructor(new[] { typeof(string) }),
                new object[] { interfaceType.Assembly.GetName().Name }));
            ModuleBuilder module = assemblyBuilder.DefineDynamicModule(assemblyName.Name);
            TypeBuilder type = module.DefineType(interfaceType.Name + "Binding", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Class);
            type.AddInterfaceImplementation(interfaceType);

            MethodInfo[] methods = interfaceType.GetMethods();
            var pointers = new IntPtr[methods.Length];
            var fields = new FieldBuilder[methods.Length];
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                pointers[i] = NativeLibrary.GetExport(library, method.Name);
                fields[i] = type.DefineField("_" + method.Name + "_" + i, typeof(IntPtr), FieldAttributes.Public | FieldAttributes.Static);

                ParameterInfo[] parameters = method.GetParameters();
                var parameterTypes = new Type[parameters.Length];
                for (int p = 0; p < parameters.Length; p++)
                {
                    parameterTypes[p] = parameters[p].ParameterType;
                }

                MethodBuilder implementation = type.DefineMethod(
                    method.Name,
                    MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                    method.ReturnType,
                    parameterTypes);
                ILGenerator il = implementation.GetILGenerator();
                for (int p = 0; p < parameters.Length; p++)
                {
                    il.Emit(OpCodes.Ldarg, (short)(p + 1));
                }
                il.Emit(OpCodes.Ldsfld, fields[i]);
                il.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, method.ReturnType, parameterTypes);
                il.Emit(OpCodes.Ret);
                type.DefineMethodOverride(implementation, method);
            }

            Type built = type.CreateType();
            for (int i = 0; i < methods.Length; i++)
            {
                built.GetField(fields[i].Name).SetValue(null, pointers[i]);
            }
            return Activator.CreateInstance(built);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Read by the runtime: the assembly that carries it may use the non-public types of the named
    /// assembly (here: the generated bindings implement internal interfaces).
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
            AssemblyName = assemblyName;
        }

        public string AssemblyName { get; }
    }
}
