/*
 * Lets callers ask whether a collection has been initialized yet.
 */
namespace ElleLix.Search.Client
{
    public interface ILazyCollection
    {
        bool IsInitialized { get; }
    }
}
