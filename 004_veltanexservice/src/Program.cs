/*
 * Configures and runs a Windows service through Topshelf. Main sets up logging first, then the
 * host builds one VeltanexService, starts and stops it together with its logon part, and passes
 * session change events to HandleEvent. The host runs as LocalSystem, starts automatically,
 * restarts after failures, and takes its names from the result of Veltanex.IsVroni.
 */
using System;
using System.ServiceProcess;
using Topshelf;
using veltanex;

namespace veltanex_service {
    class Program {
        static void Main(string[] args) {
            // Init runs before any of the Logging calls below.
            Logging.Init();            


            Logging.Info("Configuring and starting service");            

            HostFactory.Run(service => {
                service.Service<VeltanexService>(s => {
                    s.ConstructUsing(name => new VeltanexService());
                    // Start runs before StartLogon here, and on stop, Stop runs before StopLogon.
                    s.WhenStarted(server=> {
                        server.Start();
                        server.StartLogon();
                        Logging.Info("Started service");
                    });
                    s.WhenStopped(server => {
                        server.Stop();
                        server.StopLogon();
                        Logging.Info("Stopped service");
                    });
                    s.WhenSessionChanged(
                        (server, e) =>{
                            // Exceptions from HandleEvent are logged and not rethrown.
                            try {
                                server.HandleEvent(e.ReasonCode,e.SessionId);
                            }
                            catch(Exception ex){
                                Logging.Error(ex);
                            }
                        }
                    );
                });                
                service.RunAsLocalSystem();
                service.StartAutomatically();
                // Without this, Topshelf does not deliver the WhenSessionChanged callbacks above.
                service.EnableSessionChanged();
                // Each RestartService call adds one recovery action, so the first, second and
                // later failures each restart the service after one minute.
                service.EnableServiceRecovery(r=>{
                    r.RestartService(1);
                    r.RestartService(1);
                    r.RestartService(1);
                });

                // The service name, display name and description all switch together on this one
                // check.
                if(Veltanex.IsVroni("")){
                    service.SetDescription("Vroni Service");
                    service.SetDisplayName("Vroni Service");
                    service.SetServiceName("VroniService");
                } else {
                    service.SetDescription("Veltanex Service");
                    service.SetDisplayName("Veltanex Service");
                    service.SetServiceName("VeltanexService");
                }
                // Sends Topshelf's own log output through log4net.
                service.UseLog4Net();
                
            });
        }
    }
}
