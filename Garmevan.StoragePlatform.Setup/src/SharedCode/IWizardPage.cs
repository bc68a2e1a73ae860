/*
 * Wizard page contract: init told the direction, a bool-returning next step, and a skip check.
 */
namespace Garmevan.StoragePlatform.Setup.SharedCode
{
    interface IWizardPage
    {
        void OnInit(bool forwardDirection);
        bool OnNext();
        bool Skip();
    }
}
