/*
 * Wraps several inspections as one and gives each the same loader; Any stops at the first that
 * passes, so later ones do not run, and an empty set gives false.
 */
using GenerativeDesign.AssemblyInspector.Interfaces;

namespace GenerativeDesign.AssemblyInspector.Inspections;

/// <summary>True when any inner inspection is true.</summary>
public class AnyOfInspection : IAssemblyInspection
{
    private readonly IEnumerable<IAssemblyInspection> inspections;

    public AnyOfInspection(IEnumerable<IAssemblyInspection> inspections)
    {
        this.inspections = inspections ?? throw new ArgumentNullException(nameof(inspections));
    }

    public bool Check(IAssemblyDefinitionLoader assemblyDefinitionLoader) => inspections.Any(i => i.Check(assemblyDefinitionLoader));
}
