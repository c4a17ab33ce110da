using GenerativeDesign.AssemblyInspector.Interfaces;
using Mono.Cecil;

namespace GenerativeDesign.AssemblyInspector.Inspections;

internal static class FunctionLookup
{
    /// <summary>The function's class; throws when the assembly or the class is missing.</summary>
    public static TypeDefinition LoadClass(this IAssemblyDefinitionLoader loader, FunctionDetails function)
    {
        var className = function.ClassName.Replace('+', '/');
        return loader.Load(function.Assembly).Modules.Select(m => m.GetType(className)).FirstOrDefault(t => t != null)
            ?? throw new InvalidOperationException($"Class {function.ClassName} not found in {function.Assembly}");
    }

    /// <summary>The methods named after the function, a property's getter included.</summary>
    public static List<MethodDefinition> GetFunctionMethods(this TypeDefinition type, string functionName) =>
        type.Methods.Where(m => m.Name == functionName || m.Name == "get_" + functionName).ToList();
}
