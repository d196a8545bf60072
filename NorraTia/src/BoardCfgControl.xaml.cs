/*
 * Shows one board configuration as a row of buttons and forwards each click, together with the
 * configuration, to the procedure the owner passed in. The row changes no state itself. It reads
 * the driver, the running flag and the firmware state only when UpdateControls runs, so its labels
 * and enabled buttons are current only after that method is called again.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorraTia
{
    /// <summary>
    /// One board configuration's row in the connect panel. Every button hands its action to the
    /// owner's procedure; the row only shows the state.
    /// </summary>
    public partial class BoardCfgControl : UserControl
    {
        public enum UpdateBoardCfgControlAction
        {
            Delete,
            Settings,
            OpenClose,
            Start,
            Stop,
            Power,
            units
        }

        public delegate void UpdateBoardCfgControlProc(BoardCfgControl sender, UpdateBoardCfgControlAction action, BoardCfg cfg);

        private FirmwareInfo _fw;
        private BoardCfg _cfg;
        private UpdateBoardCfgControlProc _proc;

        public BoardCfg Cfg { get { return _cfg; } }

        public BoardCfgControl(FirmwareInfo fw, BoardCfg cfg, UpdateBoardCfgControlProc proc)
        {
            InitializeComponent();
            _fw = fw;
            _cfg = cfg;
            _proc = proc;
            cLabelId.Content = cfg.Id;
            // cfg.Info is read here, so the configuration must already have its BoardInfo, as
            // every configuration kept by BoardCfgCollection.Load does.
            ToolTip = cfg.Info.Description;
            UpdateControls();
        }

        /// <summary>
        /// A board can be connected only while the firmware is; its settings can be changed and
        /// it can be deleted only while it is not connected.
        /// </summary>
        public void UpdateControls()
        {
            // A configuration counts as connected exactly when it holds a driver.
            bool isconnected = _cfg.Drv != null;
            cButtonOpenClose.Content = isconnected ? "Disconnect" : "Connect";
            // This depends only on the firmware, so while the firmware is closed a connected board
            // cannot be disconnected from this row either.
            cButtonOpenClose.IsEnabled = _fw.IsOpened;
            cButtonStartStop.Content = _cfg.IsRunning ? "Stop" : "Start";
            cButtonStartStop.IsEnabled = isconnected;
            cButtonUnits.IsEnabled = isconnected;
            cButtonPower.IsEnabled = isconnected;
            cButtonSettings.IsEnabled = !isconnected;
            cButtonDelete.IsEnabled = !isconnected;
        }

        private void cButtonOpenClose_Click(object sender, RoutedEventArgs e)
        {
            _proc(this, UpdateBoardCfgControlAction.OpenClose, _cfg);
        }

        private void cButtonStartStop_Click(object sender, RoutedEventArgs e)
        {
            // The action is chosen from IsRunning at click time. A running board sends Stop even
            // if the label still reads Start because UpdateControls was not called.
            _proc(this, _cfg.IsRunning ? UpdateBoardCfgControlAction.Stop : UpdateBoardCfgControlAction.Start, _cfg);
        }

        private void cButtonUnits_Click(object sender, RoutedEventArgs e)
        {
            _proc(this, UpdateBoardCfgControlAction.units, _cfg);
        }

        private void cButtonPower_Click(object sender, RoutedEventArgs e)
        {
            _proc(this, UpdateBoardCfgControlAction.Power, _cfg);
        }

        private void cButtonSettings_Click(object sender, RoutedEventArgs e)
        {
            _proc(this, UpdateBoardCfgControlAction.Settings, _cfg);
        }

        private void cButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            _proc(this, UpdateBoardCfgControlAction.Delete, _cfg);
        }
    }
}
