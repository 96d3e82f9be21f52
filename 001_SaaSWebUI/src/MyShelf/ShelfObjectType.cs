/*
 * Shelf item kinds, stored as their integers: Regular is 0 and Recent is 1.
 */
namespace SaaS.WebUI.MyShelf
{
    public enum ShelfObjectType
    {
        Regular,
        Recent
    }
}
