using System.Reflection;

[assembly: AssemblyVersion("0.2.78")]
[assembly: AssemblyFileVersion("0.2.78")]
