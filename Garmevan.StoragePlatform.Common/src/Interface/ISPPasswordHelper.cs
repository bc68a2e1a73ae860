/*
 * A single method that changes the admin password and returns a bool.
 */
namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPPasswordHelper
  {
    bool ChangeAdminPassword(string newPassword);
  }
}
