/*
 * Registers the running executable to start automatically under the application's product name,
 * logging failures without a toast instead of letting them propagate. Also returns the assembly
 * version, which is cached once.
 */
using System;
using System.Reflection;
using Application = System.Windows.Forms.Application;

namespace SelfUI.Handlers;

public static class HelperHandler
{

 
    [LogAspect]
    public static void AutoBoot()
    {
            bool
                overwrite; // if someone changes the path of the app, the autorun will be overwritten when value set to true
            AutostartManagement.AutostartManager manager;
            try
            {
                overwrite = false;
                manager = new AutostartManagement.AutostartManager(Application.ProductName,
                    Application.ExecutablePath, overwrite);
                manager.EnableAutostart();
            }
            catch (UnauthorizedAccessException ex)
            {
                LogHandler.Log($@"AutoBoot permission denied: {ex.Message}", toast: false);
            }
            catch (Exception ex)
            {
                LogHandler.Log($@"AutoBoot unexpected error: {ex.Message}", toast: false);
            }
    }


    /// <summary>
    /// Read once when the class is initialized, so every call returns the same string.
    /// </summary>
    private static readonly string _appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

    [LogAspect]
    public static string GetExecutingAssemblyVersion()
    {
            return _appVersion;
    }

}
