/*
 * Minimal command contract: each command exposes a readable and writable Description string.
 */
namespace Toolpaths.Core
{
    public interface ICommand
    {
        string Description { get; set; }
    }
}
