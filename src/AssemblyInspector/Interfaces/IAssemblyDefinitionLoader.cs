using Mono.Cecil;

namespace GenerativeDesign.AssemblyInspector.Interfaces;

public interface IAssemblyDefinitionLoader
{
    /// <summary>Gives the assembly at a file path, or the one a bare file name resolves to.</summary>
    AssemblyDefinition Load(string assembly);
}
