/*
 * Takes one inspection and answers true or false for it.
 */
namespace GenerativeDesign.AssemblyInspector.Interfaces;

public interface IAssemblyInspector
{
    bool Inspect(IAssemblyInspection inspection);
}
