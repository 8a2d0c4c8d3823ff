using System;
using System.Windows.Forms;

namespace AccessTrackControlManager
{
    static class Program
    {
        /// <summary>
        /// Abre a base de dados AccessTrack e arranca o gestor: terminais, servidor TCP e tarefas
        /// </summary>
        [STAThread]
        static void Main()
        {
            // log4net is configured first, so the logger is ready before AccessTrack and the
            // startup message use it.
            log4net.Config.XmlConfigurator.Configure();
            AccessLogic.AccessTrack acTrack = new AccessLogic.AccessTrack();
            acTrack.AccessLogger.Info("AccessTrackControlManager: database open, listening on TCP port " + Properties.Settings.Default.portTCP);
            Application.Run(new AccessControlManager(Properties.Settings.Default.portTCP, acTrack));
        }
    }
}
