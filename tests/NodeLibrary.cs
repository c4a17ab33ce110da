/*
 * Supplies static methods with simple, predictable results for test nodes to call, including two
 * overloads of Pick, and builds FunctionDescriptor values that name a method of this class in the
 * test assembly.
 */
using System.Text.Json;

namespace GenerativeDesign.Dynamo.GraphModel.Tests;

/// <summary>Functions that the tests' zero-touch nodes call, as a node library would hold them.</summary>
public static class NodeLibrary
{
    public const string HostAssembly = "System.Text.Json";

    public static string Describe(double value) => JsonSerializer.Serialize(value);

    public static double Add(double value) => value;

    public static object Pick(double value) => value;

    /// <summary>
    /// Returns the sum, so Pick(1, 2) gives 3, which tells its result apart from the one-argument
    /// Pick.
    /// </summary>
    public static double Pick(double first, double second) => first + second;

    public static List<string> Names(int count) => Enumerable.Repeat("name", count).ToList();

    public static FunctionDescriptor Function(string name, bool isBuiltIn = false) => new(typeof(NodeLibrary).Assembly.Location, typeof(NodeLibrary).FullName!, name, isBuiltIn);
}
