/*
 * An empty interface: it declares no members, so it only marks the types that implement it.
 */
namespace UI.Abstract
{
    public interface IDataLoader
    {
    }
}
