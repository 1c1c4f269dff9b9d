// Test build helper, run by the test project's build: copies each WindowsDesktop reference assembly
// with its ReferenceAssemblyAttribute removed, so that on Linux the runtime loads it. A method of the
// program that only names WPF types (a toast in a catch block) then runs in the tests; a real WPF
// call throws NullReferenceException, as reference assemblies have empty bodies.
// Use: dotnet run --project tests/wpf-refs -- <reference assembly folder> <output folder>
using Mono.Cecil;

string from = args[0], to = args[1];
Directory.CreateDirectory(to);
var resolver = new DefaultAssemblyResolver();
resolver.AddSearchDirectory(from);
foreach (string file in Directory.GetFiles(from, "*.dll"))
{
    using var assembly = AssemblyDefinition.ReadAssembly(file, new ReaderParameters { AssemblyResolver = resolver });
    var marks = assembly.CustomAttributes.Where(a => a.AttributeType.FullName == "System.Runtime.CompilerServices.ReferenceAssemblyAttribute").ToList();
    foreach (var mark in marks) assembly.CustomAttributes.Remove(mark);
    assembly.Write(Path.Combine(to, Path.GetFileName(file)));
}
