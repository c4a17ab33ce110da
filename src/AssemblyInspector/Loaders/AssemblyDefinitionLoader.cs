using GenerativeDesign.AssemblyInspector.Interfaces;
using Mono.Cecil;

namespace GenerativeDesign.AssemblyInspector.Loaders;

/// <summary>
/// Reads an assembly from a path, or resolves a bare file name through the resolver; each
/// assembly is read once and then reused.
/// </summary>
public class AssemblyDefinitionLoader : IAssemblyDefinitionLoader
{
    private readonly IAssemblyResolver resolver;
    private readonly Dictionary<string, AssemblyDefinition> assemblies = new();

    public AssemblyDefinitionLoader(IAssemblyResolver resolver)
    {
        this.resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    public AssemblyDefinition Load(string assembly)
    {
        if (assemblies.TryGetValue(assembly, out var definition)) return definition;

        definition = Path.IsPathRooted(assembly) || File.Exists(assembly)
            ? AssemblyDefinition.ReadAssembly(assembly, new ReaderParameters { AssemblyResolver = resolver })
            : resolver.Resolve(new AssemblyNameReference(Path.GetFileNameWithoutExtension(assembly), null));
        assemblies[assembly] = definition;
        return definition;
    }
}
