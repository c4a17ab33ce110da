/*
 * Decides whether a function reaches any of a set of assemblies by reading Cecil definitions
 * through the loader, not loaded types. Check first compares the function's assembly file name,
 * then loads its class; when the class has methods named after the function, only those are
 * checked, and otherwise the whole class is scanned. Uses and RefersToNamedAssembly turn
 * signatures, locals and instruction operands into type references, and IsFromNamedAssembly maps
 * each reference to an assembly name through its scope.
 */
using GenerativeDesign.AssemblyInspector.Interfaces;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace GenerativeDesign.AssemblyInspector.Inspections;

/// <summary>
/// True when the function's own assembly, or a type that the function uses, comes from an
/// assembly with one of the names. A class with no member named after the function is looked at
/// as a whole: its base types, fields and methods.
/// </summary>
public class DependsOnAssembly : IAssemblyInspection
{
    private readonly FunctionDetails functionDetails;
    private readonly ICollection<string> assemblyNames;

    public DependsOnAssembly(FunctionDetails functionDetails, ICollection<string> assemblyNames)
    {
        this.functionDetails = functionDetails ?? throw new ArgumentNullException(nameof(functionDetails));
        this.assemblyNames = assemblyNames ?? throw new ArgumentNullException(nameof(assemblyNames));
    }

    public bool Check(IAssemblyDefinitionLoader assemblyDefinitionLoader)
    {
        // The name is compared without its extension, so "RevitNodes.dll" or "/x/RevitNodes.dll"
        // matches "RevitNodes"; the answer comes before any load, so a named assembly that cannot
        // be found still counts.
        if (assemblyNames.Contains(Path.GetFileNameWithoutExtension(functionDetails.Assembly))) return true;

        var type = assemblyDefinitionLoader.LoadClass(functionDetails);
        var methods = type.GetFunctionMethods(functionDetails.FunctionName);
        // Only the matching members decide here, a property getter among them; the whole-class
        // scan below runs just when nothing matched.
        if (methods.Count > 0) return methods.Any(Uses);

        // The walk goes on while a base is a TypeDefinition; a base from another assembly is only
        // a TypeReference, so the cast gives null and the walk stops after that base is checked.
        for (var baseType = type.BaseType; baseType != null; baseType = (baseType as TypeDefinition)?.BaseType)
        {
            if (IsFromNamedAssembly(baseType)) return true;
        }
        return type.Interfaces.Any(i => IsFromNamedAssembly(i.InterfaceType))
            || type.Fields.Any(f => IsFromNamedAssembly(f.FieldType))
            || type.Methods.Any(Uses);
    }

    private bool Uses(MethodDefinition method) =>
        IsFromNamedAssembly(method.ReturnType)
        || method.Parameters.Any(p => IsFromNamedAssembly(p.ParameterType))
        || (method.HasBody && (method.Body.Variables.Any(v => IsFromNamedAssembly(v.VariableType))
                               || method.Body.Instructions.Any(RefersToNamedAssembly)));

    private bool RefersToNamedAssembly(Instruction instruction) => instruction.Operand switch
    {
        TypeReference type => IsFromNamedAssembly(type),
        MethodReference method => IsFromNamedAssembly(method.DeclaringType) || IsFromNamedAssembly(method.ReturnType)
                                  || method.Parameters.Any(p => IsFromNamedAssembly(p.ParameterType)),
        FieldReference field => IsFromNamedAssembly(field.DeclaringType) || IsFromNamedAssembly(field.FieldType),
        _ => false
    };

    /// <summary>Array element and generic argument types count as well.</summary>
    private bool IsFromNamedAssembly(TypeReference? type) => type switch
    {
        null or GenericParameter => false,
        GenericInstanceType generic => IsFromNamedAssembly(generic.ElementType) || generic.GenericArguments.Any(IsFromNamedAssembly),
        TypeSpecification specification => IsFromNamedAssembly(specification.ElementType),
        _ => type.Scope switch
        {
            AssemblyNameReference reference => assemblyNames.Contains(reference.Name),
            ModuleDefinition module => assemblyNames.Contains(module.Assembly.Name.Name),
            _ => false
        }
    };
}
