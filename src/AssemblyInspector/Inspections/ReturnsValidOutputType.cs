using Dynamo.Graph.Nodes;
using GenerativeDesign.AssemblyInspector.Interfaces;
using Mono.Cecil;

namespace GenerativeDesign.AssemblyInspector.Inspections;

/// <summary>
/// True when an overload that the node can call, one whose parameter count fits the node's
/// inputs (the instance counting as one more for an instance method), returns a type that can
/// be cached: bool, a numeric primitive, char, string, or an array or generic collection of such a
/// type.
/// </summary>
public class ReturnsValidOutputType : IAssemblyInspection
{
    private static readonly HashSet<string> ValidTypes = new()
    {
        "System.Boolean", "System.Char", "System.String", "System.Byte", "System.SByte", "System.Int16", "System.UInt16",
        "System.Int32", "System.UInt32", "System.Int64", "System.UInt64", "System.Single", "System.Double"
    };

    private static readonly HashSet<string> ValidCollections = new()
    {
        "System.Collections.Generic.IEnumerable`1", "System.Collections.Generic.IList`1",
        "System.Collections.Generic.ICollection`1", "System.Collections.Generic.List`1"
    };

    private readonly FunctionDetails functionDetails;
    private readonly NodeModel node;

    public ReturnsValidOutputType(FunctionDetails functionDetails, NodeModel node)
    {
        this.functionDetails = functionDetails ?? throw new ArgumentNullException(nameof(functionDetails));
        this.node = node ?? throw new ArgumentNullException(nameof(node));
    }

    public bool Check(IAssemblyDefinitionLoader assemblyDefinitionLoader) =>
        assemblyDefinitionLoader.LoadClass(functionDetails).GetFunctionMethods(functionDetails.FunctionName)
            .Where(m => m.Parameters.Count + (m.HasThis ? 1 : 0) == node.InPorts.Count)
            .Any(m => IsValidOutputType(m.ReturnType));

    private static bool IsValidOutputType(TypeReference type) => type switch
    {
        ArrayType array => IsValidOutputType(array.ElementType),
        GenericInstanceType generic => ValidCollections.Contains(generic.ElementType.FullName) && IsValidOutputType(generic.GenericArguments[0]),
        _ => ValidTypes.Contains(type.FullName)
    };
}
