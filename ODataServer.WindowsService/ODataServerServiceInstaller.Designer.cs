using System.ComponentModel;

namespace ODataServer.WindowsService
{
    [RunInstaller(true)]
    public class ODataServerServiceInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.ServiceProcess.ServiceProcessInstaller odataServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller ODataServiceInstaller;

        public ODataServerServiceInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.odataServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.odataServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.odataServiceProcessInstaller.Password = null;
            this.odataServiceProcessInstaller.Username = null;
            
            this.ODataServiceInstaller = new System.ServiceProcess.ServiceInstaller();

            this.ODataServiceInstaller.Description = "Service that implements OData service with sample data from NorthWind";
            this.ODataServiceInstaller.DisplayName = "OData sample service";
            this.ODataServiceInstaller.ServiceName = "ODataSampleService";
            this.ODataServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.odataServiceProcessInstaller,
            this.ODataServiceInstaller});
        }

        #endregion
    }
}
