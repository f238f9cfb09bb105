/*
 * Describes the registration that Program runs through TransactedInstaller: a service named
 * WeborbService, started automatically at boot and run under the LocalSystem account.
 * RunInstaller(true) also lets installation tools that scan the assembly pick up this installer.
 */
namespace weborbee
{
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;


    [RunInstaller(true)]
    public class WeborbServiceInstaller : Installer
    {
        private IContainer components = null;


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        public WeborbServiceInstaller()
        {
            InitializeComponent();
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();

            processInstaller.Account = ServiceAccount.LocalSystem;
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // This name must match WeborbService.ServiceName and the name the ServiceController
            // calls in Program use.
            serviceInstaller.ServiceName = "WeborbService";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            Installers.Add(serviceInstaller);
            Installers.Add(processInstaller);
        }
    }
}
