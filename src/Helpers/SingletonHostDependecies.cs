/*
 * Supplies one shared set of host-application markers: assembly names that function details are
 * checked against, and Python import snippets that script lines are searched for.
 */
namespace GenerativeDesign.Dynamo.GraphModel.Helpers;

using System.Collections.Generic;

public class SingletonHostDependecies : IHostDependencies
{
    private static SingletonHostDependecies? instance;

    private static readonly ICollection<string> hostApplicationDependencies = new List<string>
    {
        "RevitAPI",
        "RevitAPIUI",
        "RevitNodes",
    };

    /// <summary>
    /// Matching is a plain substring test per line, so each import is listed with both single and
    /// double quotes.
    /// </summary>
    private static readonly ICollection<string> stringContent = new List<string>
    {
        "clr.AddReference('RevitAPI')",
        "clr.AddReference('RevitServices')",
        "clr.AddReference('RevitNodes')",
        "clr.AddReference(\"RevitAPI\")",
        "clr.AddReference(\"RevitServices\")",
        "clr.AddReference(\"RevitNodes\")",
    };

    public ICollection<string> HostApplicationDependencies => hostApplicationDependencies;
    public ICollection<string> StringContent => stringContent;

    public static SingletonHostDependecies Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new SingletonHostDependecies();
            }
            return instance;
        }
    }
    /// <summary>
    /// Private, so Instance is the only way in.
    /// </summary>
    private SingletonHostDependecies()
    {
    }
}
