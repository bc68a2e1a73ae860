/*
 * Replaces the admin password held in the global settings and saves the settings; each subclass
 * supplies the logger.
 */
using System;
using NLog;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common
{
  public abstract class SPPasswordHelper : Interface.ISPPasswordHelper
  {
    protected abstract Logger Logger { get; }
    
    private Interface.ISPSettingsHelper SettingsHelper { get; }
    
    public SPPasswordHelper(Interface.ISPSettingsHelper settingsHelper)
    {
      SettingsHelper = settingsHelper;
    }

    public virtual bool ChangeAdminPassword(string newPassword)
    {
      Logger.Warn(Properties.Resources.Changing_admin_password);
      // Empty strings are also rejected with ArgumentNullException.
      if (Formatting.IsNullOrEmpty(newPassword))
      {
        throw new ArgumentNullException(nameof(newPassword));
      }
      // AllowProtectedSet is raised only around the AdminPass assignment and lowered again before
      // saving.
      Globals.BaseSettings.AllowProtectedSet = true;
      Globals.BaseSettings.AdminPass = newPassword;
      Globals.BaseSettings.AllowProtectedSet = false;
      SettingsHelper.SaveSettings(true);
      return true;
    }
  }
}
