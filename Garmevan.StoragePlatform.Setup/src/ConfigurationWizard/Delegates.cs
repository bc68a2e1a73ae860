/*
 * Delegate shapes for wizard page init, next and skip callbacks.
 */
namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard
{
    public delegate void DelegateOnInit(bool forwardDirection);
    public delegate bool DelegateOnNext();
    public delegate bool DelegateToSkipOrNotToSkip();
}
