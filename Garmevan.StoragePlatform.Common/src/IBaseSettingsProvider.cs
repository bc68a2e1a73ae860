/*
 * Hands out the base CommonSettings through its single GetBaseSettings call.
 */
namespace Garmevan.StoragePlatform.Common
{
    public interface IBaseSettingsProvider
    {
        CommonSettings GetBaseSettings();
    }
}
