/*
 * Callback shapes for installation wizard pages: init with direction, next and skip checks, and a
 * migrate-checkbox change.
 */
namespace Garmevan.StoragePlatform.Setup.InstallationWizard
{
    public delegate void DelegateMigrateCheckboxChanged(bool mayContinue);
    public delegate void DelegateOnInit(bool forwardDirection);
    public delegate bool DelegateOnNext();
    public delegate bool DelegateToSkipOrNotToSkip();
}
