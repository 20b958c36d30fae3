using System.Reflection;

[assembly: AssemblyVersion(WindowsService.VersionHelper.sServiceVersionForAssembly)]
[assembly: AssemblyFileVersion(WindowsService.VersionHelper.sServiceVersionForAssembly)]
