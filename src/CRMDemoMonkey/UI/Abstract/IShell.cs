/*
 * An empty interface; App looks up the shell's model in the container by this type.
 */
namespace UI.Abstract
{
    public interface IShell
    {
    }
}
