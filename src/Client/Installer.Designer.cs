using System.ServiceProcess;
using System.ComponentModel;

using System.Configuration.Install;

using PortablePersonality.Client;

namespace PortablePersonality.Client
{
    /// <summary>
    /// Provides the ability to install/uninstall the service via the command line
    /// </summary>
    [RunInstaller( true )]
    public class Installer : System.Configuration.Install.Installer
    {

        private ServiceInstaller serviceInstaller;
        private ServiceProcessInstaller serviceProcessInstaller;
        private IContainer components = null;

        public Installer()
        {
            InitializeComponent(); // initialize the designer bits
        }

        /// <summary>
        /// Clean up any resources we're using.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && components != null )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region This bit of code isn't touched by the VS Designer

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            serviceInstaller = new ServiceInstaller();
            serviceProcessInstaller = new ServiceProcessInstaller();

            // For the ServiceInstaller - we're a service that starts automatically
            serviceInstaller.Description = Config.ServiceDescription;
            serviceInstaller.ServiceName = Config.ServiceNameInternal;
            serviceInstaller.DisplayName = Config.ServiceName;
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // For the ServiceProcessInstaller - we're a service that runs as **the System Account.**
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller.Password = null;
            serviceProcessInstaller.Username = null;

            // Add both our service components to the installers collection
            Installers.AddRange( new System.Configuration.Install.Installer[] { serviceInstaller, serviceProcessInstaller } );
        }


        #endregion
    }

}
