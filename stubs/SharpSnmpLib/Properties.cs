// Stands in for Lextm.SharpSnmpLib (a replacement written for this project): assembly attributes
// (the tree sets GenerateAssemblyInfo=false, so they are written here).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SharpSnmpLib.Tests")]
