/*
 * Callbacks reporting whether an entered key or password is correct.
 */
namespace Garmevan.StoragePlatform.Setup.SharedCode
{
    public delegate void DelegateKeyEntered(bool correct);
    public delegate void DelegatePasswordEntered(bool correct);
}
