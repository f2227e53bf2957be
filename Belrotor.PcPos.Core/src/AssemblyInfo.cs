using System.Reflection;
using System.Runtime.CompilerServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("Belrotor.PcPos.Core")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Example Payment Systems")]
[assembly: AssemblyProduct("Belrotor Core")]
[assembly: AssemblyCopyright("Copyright © Example Payment Systems 2017")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: AssemblyVersion("5.1.*")]
[assembly: InternalsVisibleTo("Tests")]
