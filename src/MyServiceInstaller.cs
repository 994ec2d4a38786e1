/*
 * Sets up the Windows service to start automatically under a user account, and asks for that
 * account's credentials through a dialog just before installation. The constructor builds both
 * installers and hooks BeforeInstall, so the real credentials are only filled in at install time.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Windows.Forms;
using elnoTo.Common;

namespace elnoTo

{
    // This class performs the configuration of the service account

    [RunInstaller(true)]
    public class MyServiceInstaller : Installer
    {
        private ServiceInstaller myServiceInstaller;
        private ServiceProcessInstaller myServiceProcessInstaller;

        public MyServiceInstaller()
            : base()
        {
            myServiceProcessInstaller = new ServiceProcessInstaller();
            myServiceInstaller = new ServiceInstaller();

            BeforeInstall += new InstallEventHandler(MyServiceInstaller_BeforeInstall);

            // Empty credentials are placeholders until the BeforeInstall handler fills them in
            // from the dialog.
            myServiceProcessInstaller.Username = "";
            myServiceProcessInstaller.Password = "";
            myServiceProcessInstaller.Account = ServiceAccount.User;
            myServiceInstaller.StartType = ServiceStartMode.Automatic;
            myServiceInstaller.ServiceName = Common.ConfigurationStatic.ServiceName;
            myServiceInstaller.Description = "StreamMyiTunes Control Panel";
            Installers.Add(myServiceInstaller);

            Installers.Add(myServiceProcessInstaller);
        }
        private void MyServiceInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            elnoTo.Common.ServiceCredentialsForm dlg = new elnoTo.Common.ServiceCredentialsForm();
            DialogResult dr = dlg.ShowDialog();

            // Any dialog result other than OK, such as closing or cancelling it, leads to the
            // throw below.
            if (dr == DialogResult.OK)
            {
                Logger.LogVerbose("elnoTo Service will run as domain user: domain\\");
                myServiceProcessInstaller.Username = dlg.Username;
                myServiceProcessInstaller.Password = dlg.Password;
                myServiceProcessInstaller.Account = ServiceAccount.User;
            }
            else
            {
                Logger.LogVerbose("elnoTo Service will run as LocalSystem");
                myServiceProcessInstaller.Username = "";
                myServiceProcessInstaller.Password = "";
                // Throwing from the BeforeInstall handler stops the installation, so the service
                // is not registered without credentials.
                throw new Common.NoCredentialsSuppliedException();
            }
        }
    }
}
