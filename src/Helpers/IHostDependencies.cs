/*
 * Exposes two string collections: host application dependencies and string content.
 */
namespace GenerativeDesign.Dynamo.GraphModel.Helpers
{
    public interface IHostDependencies
    {
        ICollection<string> HostApplicationDependencies { get; }
        ICollection<string> StringContent { get; }
    }
}
