/*
 * Turns a named value into a readable description of it.
 */
namespace TelsaLio.Core.Models
{
    public interface IDescriptionRetriever
    {
        string GetValueDescription(string Name, string Value);
    }
}
