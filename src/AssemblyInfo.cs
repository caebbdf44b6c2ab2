using System.Reflection;

[assembly: AssemblyVersion("8.1.7310.338")]
[assembly: AssemblyTitle("Device.Resource.Conflict")]
[assembly: AssemblyProduct("Device.Resource.Conflict")]
[assembly: AssemblyDescription("Device.Resource.Conflict")]
[assembly: AssemblyFileVersion("8.1.7310.338")]
