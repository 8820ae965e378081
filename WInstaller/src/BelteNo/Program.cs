/*
 * Reads the command line and picks one mode. It can open or notify a widget configurator, show the
 * uninstall form, or show the import form. With no arguments, or with a combination that matches
 * no branch, it returns without doing anything.
 */
using System;
using System.Windows.Forms;
using BelteNo;
using Microsoft.WindowsCE.Forms; 
using Microsoft.Win32;



namespace BelteNo
{
    internal static class Program
    {
        [MTAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {

                // Configurator modes. args[1] loses its first and last characters, so a
                // 5-character "\"abc\"" becomes Substring(1, 3) = "abc".
                if (args.Length == 2 && (args[0] == "-confup" || args[0] == "-confun" || args[0] == "-conf"))
                {
                    Cursor.Current = Cursors.WaitCursor;
                 
                    Cursor.Show();
               
                    // The provider commands are loaded before the configurator is fetched and
                    // disposed only after it returns.
                    CommandsContainer commands = new CommandsContainer(null, BelteNo.Config.ConfigProvider.AppPath, null);
                    commands.Load(BelteNo.Config.ConfigProvider.AppPath + "\\cmd_providers.xml", BelteNo.Config.ConfigProvider.AppPath + "\\providers");

                    Cursor.Hide();
                    BelteNo.Plugins.Interfaces.IConfigurator configurator = WidgetInstaller.GetConfigurator(args[1].Substring(1, args[1].Length - 2));
                    // -conf opens the configurator. -confup passes true to Uninstalling and
                    // -confun passes false.
                    if (args[0] == "-conf")
                        configurator.Open(BelteNo.Config.ConfigProvider.AppPath);
                    else
                        configurator.Uninstalling(args[0] == "-confup");
                    commands.Dispose();
                    commands = null;


                }
                else if (args.Length == 2 && args[0] == "-uninstall")
                {
                    Uninstall uninstall = new Uninstall(args[1], false);
                    Application.Run(uninstall);
                    uninstall.Dispose();
                }
                else if (args.Length == 2 && args[0] == "-install" && args[1] == "-open")
                {
                    WidgetImport import = new WidgetImport();
                    import.OpenApp = true;
                    Application.Run(import);
                }
                else if (args.Length == 1 && args[0] == "-install" )
                {
                    WidgetImport import = new WidgetImport();
                    import.OpenApp = false;
                    Application.Run(import);
                }
                else if (args.Length == 3 && args[0] == "-uninstall")
                {
                    Uninstall uninstall = new Uninstall(args[1], args[2] == "-open");
                    Application.Run(uninstall);
                    uninstall.Dispose();
                }


            }
            
        }

    }
}
