using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Diagnostics;

using NoahServerLib;

namespace NoahServerService
{
    /// <summary>
    /// Summary description for Installer
    /// </summary>
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        private Container components;
        private ServiceInstaller serviceInstaller;
        private ServiceProcessInstaller processInstaller;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Installer()
        {
            // This call is required by the Designer.
            InitializeComponent();

            // Any exception while building the installers is only traced, so installation can go
            // ahead with one or neither installer added to the collection.
            try
            {
                // Create an instance of a ServiceInstaller class 
                serviceInstaller = new ServiceInstaller();

                // Create an instance of a ServiceProcessInstaller class 
                processInstaller = new ServiceProcessInstaller();

                // Set the privileges
                processInstaller.Account = ServiceAccount.LocalSystem;

                // Set the name of the service
                serviceInstaller.ServiceName = ServerPrefs.ServerServiceName;

                // Set the mode to auto start
                serviceInstaller.StartType = ServiceStartMode.Automatic;

                // Add the two objects to the installer's collection of objects
                Installers.Add(serviceInstaller);
                // Both installers must be in the collection, since the service installer registers
                // the service and the process installer supplies the LocalSystem account it runs
                // under.
                Installers.Add(processInstaller);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            // Components are freed only on an explicit dispose, and the base class is always
            // called afterwards.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            components = new Container();
        }

        #endregion
    }
}
