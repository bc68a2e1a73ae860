using System.Reflection;

[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCopyright("Renvinex")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyFileVersion("26.5.14.14139")]
[assembly: AssemblyInformationalVersion("HEAD build")]
[assembly: AssemblyProduct("Storage Platform")]
[assembly: AssemblyTitle("Garmevan.StoragePlatform.Common")]
[assembly: AssemblyTrademark("Renvinex")]
[assembly: AssemblyVersion("26.5.14.14139")]
