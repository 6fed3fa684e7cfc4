/*
 * Sets up a logger under the Acquire logs folder with newFilePerDay set. It then builds a P2P
 * receiver on the port from CSettings and starts it when the window is created, and stops it when
 * the window closes. With DevMode on, three more receivers are started on fixed ports, each with
 * debugSaveToPortFolder set.
 */
using System.Windows;
using System.Windows.Forms;
using AcquireAdvanced.Classes;

namespace P2P
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool DevMode = false;
        public Logger logger;
        private P2PReceiver? receiver;

        public MainWindow()
        {
            LoggerOps ops = new LoggerOps();
            ops.logDir                   = Acquire.Utils.FindAcquireFolder(true) + "logs\\";
            ops.registryPath             = "Software\\MiveDor\\AcquireAdvanced\\";
            ops.registryCurrentLogFileName = "CurrentP2PReceiverLogFileDate";
            ops.newFilePerDay            = true;
            ops.logPID                   = false;

            // The logger has to exist before the receiver, because the receiver is handed it in
            // its constructor.
            logger = new Logger(ref ops);
            CSettings cs = new CSettings();
            receiver = new P2PReceiver(cs.port, logger);
            receiver.debugSaveToPortFolder = DevMode;  // for testing
            receiver.Start();
            if (DevMode)
            {
                // These extra receivers use hard-coded ports that ignore the settings file, and
                // they are held only in local variables.
                P2PReceiver receiver2 = new P2PReceiver(1966, logger) { debugSaveToPortFolder = true };
                P2PReceiver receiver3 = new P2PReceiver(1965, logger) { debugSaveToPortFolder = true };
                P2PReceiver receiver4 = new P2PReceiver(1964, logger) { debugSaveToPortFolder = true };
                receiver2.Start();
                receiver3.Start();
                receiver4.Start();
            }

            InitializeComponent();
            logger.Log(Logger.LOG_GENERIC_INFO, "App started. Listening on port " + cs.port.ToString());
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The constructor always assigns receiver, and the null-conditional call only
            // satisfies the nullable field type.
            receiver?.Stop();
            logger.Log(Logger.LOG_GENERIC_INFO, "App closed");
        }

    }
}
