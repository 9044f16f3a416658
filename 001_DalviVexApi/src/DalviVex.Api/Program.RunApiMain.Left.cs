/*
 * Synchronous entry point that blocks until RunApiAsync finishes with the given arguments.
 */
namespace DalviVex.Api;

internal partial class Program
{
    private static void Main(string[] args) => RunApiAsync(args).GetAwaiter().GetResult();
}
