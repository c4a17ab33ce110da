namespace GenerativeDesign.AssemblyInspector;

/// <summary>
/// A function to inspect: its assembly (a file path, or a file name such as "Library.dll"), the
/// full name of its class, and its name.
/// </summary>
public record FunctionDetails(string Assembly, string ClassName, string FunctionName);
