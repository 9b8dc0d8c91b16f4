/*
 * Declares a single callback contract that is passed one integer.
 */
namespace DominaCloud
{
    public interface AddressBookInterface
    {
        void hasItem(int numberOfItem);
    }
}
