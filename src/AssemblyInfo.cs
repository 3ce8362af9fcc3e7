using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("Norrano.Dism")]
[assembly: AssemblyDescription("A lightweight C# wrapper around the native Dism API")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Norrano")]
[assembly: AssemblyProduct("Norrano.Dism")]
[assembly: AssemblyCopyright("Copyright © 2010")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The tests read the internal mounted-image converter.
[assembly: InternalsVisibleTo("Norrano.Dism.Tests")]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("ca7fab17-7bd2-44ab-8a21-307f47e71631")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
