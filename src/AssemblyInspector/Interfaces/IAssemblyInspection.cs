/*
 * One yes-or-no test of an assembly, given the loader that reads assemblies.
 */
namespace GenerativeDesign.AssemblyInspector.Interfaces;

public interface IAssemblyInspection
{
    bool Check(IAssemblyDefinitionLoader assemblyDefinitionLoader);
}
