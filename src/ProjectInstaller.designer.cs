using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;

namespace Accespack_Reader
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private IContainer components;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        internal virtual ServiceProcessInstaller ServiceProcessInstaller1 { get; set; }

        internal virtual ServiceInstaller ServiceInstaller1 { get; set; }

        [System.Diagnostics.DebuggerNonUserCode]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        [System.Diagnostics.DebuggerStepThrough]
        private void InitializeComponent()
        {
            ServiceProcessInstaller1 = new ServiceProcessInstaller();
            ServiceInstaller1 = new ServiceInstaller();
            ServiceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            ServiceProcessInstaller1.Password = null;
            ServiceProcessInstaller1.Username = null;
            ServiceInstaller1.Description = "AccessPack card reader support";
            ServiceInstaller1.DisplayName = "AccessPack Reader";
            ServiceInstaller1.ServiceName = "Accesspack_reader";
            ServiceInstaller1.StartType = ServiceStartMode.Automatic;
            Installers.AddRange(new Installer[] { ServiceProcessInstaller1, ServiceInstaller1 });
        }
    }
}
