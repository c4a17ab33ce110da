using Mono.Cecil;

namespace GenerativeDesign.AssemblyInspector.Resolvers;

/// <summary>
/// Answers with the file of an assembly of that name already loaded in the running process, as
/// the host's libraries are, and otherwise falls back to Cecil's default search.
/// </summary>
public class RuntimeAssemblyResolver : DefaultAssemblyResolver
{
    public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
    {
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => !a.IsDynamic && a.Location.Length > 0 && a.GetName().Name == name.Name);
        if (loaded is null) return base.Resolve(name, parameters);

        parameters.AssemblyResolver ??= this;
        return AssemblyDefinition.ReadAssembly(loaded.Location, parameters);
    }
}
