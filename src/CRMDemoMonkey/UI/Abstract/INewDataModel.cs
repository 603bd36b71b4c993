/*
 * An empty interface; NewDataModelViewModel is exported to MEF under this type.
 */
namespace UI.Abstract
{
    public interface INewDataModel
    {
    }
}
