/*
 * Keeps one earbud device's tray icon and control window in step with what the device reports, and
 * sends the user's choices back. Reports arrive through the DidReceive methods, move to the UI
 * thread, and are either stored in the touchControls and noiseControls fields or shown directly.
 * The Show methods redraw the controls from those fields. Clicks go the other way: a handler
 * changes the same fields and hands them to the matching manager. DidConnectDevice reveals the
 * tray icon and draws from extendedStatus, so that field is read at connect time.
 */
using QuickControls.AppService;
using QuickControls.Connection.Communication;
using QuickControls.Entity;
using QuickControls.Features.Interfaces;
using QuickControls.Features.NoiseControl;
using QuickControls.Features.TouchControl;
using QuickControls.Strings;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Windows.Devices.Bluetooth;

namespace QuickControls
{
    /// <summary>
    /// The tray icon and control page of one paired earbud device. The feature managers report the
    /// device's state here, and the controls send the user's choices back through them.
    /// </summary>
    public partial class ControlPage : Window, IDeviceStateReceiver
    {
        /// <summary>
        /// Clicking this icon is the only path in this class that shows the window.
        /// </summary>
        internal System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// Its DeviceType picks the message layout when noise and touch settings are sent, and its
        /// Id tells the manager app which device changed.
        /// </summary>
        internal GalaxyBudsDevice device = new GalaxyBudsDevice();
        internal BudsCommunicationManager commManager;
        internal BluetoothDevice pairedDevice;
        /// <summary>
        /// These three managers, commManager and pairedDevice are assigned from outside this class
        /// and must be set before any control is clicked, since the click handlers call them
        /// directly.
        /// </summary>
        internal NoiseControlsManager noiseControlMessageSender;
        internal LightingSyncManager lightingStateSender;
        internal LockTouchPadManager touchControlsStatusSender;
        /// <summary>
        /// Replaced whole by DidReceiveTouchControls, but changed field by field by
        /// UpdateTouchControlsTs and by the checkbox handler.
        /// </summary>
        internal TouchControls touchControls = new TouchControls();
        /// <summary>
        /// Replaced by UpdateNoiseControlsUI and changed in place by the radio button handler just
        /// before it is sent.
        /// </summary>
        internal NoiseControls noiseControls = new NoiseControls();
        /// <summary>
        /// DidConnectDevice draws the first battery and placement from here, and ShowPlacement
        /// reads ncWithOneBud, so these are the defaults until the field is replaced.
        /// </summary>
        internal ExtendedStatusUpdateEntity extendedStatus = new ExtendedStatusUpdateEntity();

        /// <summary>
        /// Indexed by NoiseControlType.
        /// </summary>
        private readonly RadioButton[] noiseControlButtons;

        public ControlPage()
        {
            InitializeComponent();
            // The order must match NoiseControlType, because a button's index is cast to and from
            // the enum. For example, AdaptiveRadioButton at index 3 matches Adaptive, which the
            // manager sends as byte 3.
            noiseControlButtons = new[] { NoiseControlOffRadioButton, ActiveNoiseCancelationRadioButton, AmbientSoundRadioButton, AdaptiveRadioButton };
            // Texts are looked up once here, so a later change of the Locales culture does not
            // relabel an existing page.
            NoiseControlsHeaderTextBlock.Text = Locales.GetLocalString("settings_noise_reduction_title");
            NoiseControlOffRadioButton.Content = Locales.GetLocalString("dream_wmgr_opt_noise_control_off");
            ActiveNoiseCancelationRadioButton.Content = Locales.GetLocalString("settings_active_noise_canceling");
            AmbientSoundRadioButton.Content = Locales.GetLocalString("settings_ambient_sound");
            AdaptiveRadioButton.Content = Locales.GetLocalString("dream_accs_opt_adaptive_abb");
            TouchControlsCheckBox.Content = Locales.GetLocalString("settings_touchpad_menu1");
            EarbudLightsCheckBox.Content = Locales.GetLocalString("earbud_lights");
            DisconnectButton.Content = Locales.GetLocalString("disconnect");
            // The icon stays hidden until the device connects.
            notifyIcon = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Visible = false };
            notifyIcon.Click += (sender, e) => ShowBesideTray();
        }

        /// <summary>
        /// Redraws every control directly without dispatching, so this must be called on the UI
        /// thread.
        /// </summary>
        public void DidConnectDevice()
        {
            notifyIcon.Visible = true;
            ShowTouchControls();
            ShowNoiseControl();
            ShowBattery(extendedStatus.batteryStatus);
            ShowPlacement(extendedStatus.placementStatusLeft, extendedStatus.placementStatusRight);
        }

        public void DidDisconnectDevice()
        {
            // With the icon hidden, the window cannot be reopened until the next connect.
            notifyIcon.Visible = false;
            Hide();
        }

        /// <summary>
        /// A noise control change made in the manager app.
        /// </summary>
        public void UpdateNoiseControlsUI(NoiseControls noiseControls)
        {
            // Keeps the caller's object, so a later radio button click changes and sends that same
            // instance.
            this.noiseControls = noiseControls;
            ShowNoiseControl();
        }

        /// <summary>
        /// A touch control change made in the manager app, in LockTouchpadConverter's byte order:
        /// lock state, tap, double tap, triple tap, touch and hold, double tap for calls, touch and
        /// hold for calls. Bean and Attic send the lock state alone.
        /// </summary>
        public void UpdateTouchControlsTs(byte[] state)
        {
            // Reads one byte as a TouchControlType, or keeps the current value when the array is
            // too short. For example, a one-byte array from Bean updates only touchControlState
            // and leaves the six gesture settings as they were.
            TouchControlType At(int index, TouchControlType current) => index < state.Length ? (TouchControlType)state[index] : current;
            touchControls.touchControlState = At(0, touchControls.touchControlState);
            touchControls.TapOn = At(1, touchControls.TapOn);
            touchControls.DoubleTapOn = At(2, touchControls.DoubleTapOn);
            touchControls.TripleTapOn = At(3, touchControls.TripleTapOn);
            touchControls.TouchAndHoldOn = At(4, touchControls.TouchAndHoldOn);
            touchControls.DoubleTapOnForCalls = At(5, touchControls.DoubleTapOnForCalls);
            touchControls.TouchAndHoldOnForCalls = At(6, touchControls.TouchAndHoldOnForCalls);
            ShowTouchControls();
        }

        // The receiver calls come from the socket's reading thread, so each moves to the UI thread.
        public void DidReceiveBatteryStatus(GBBatteryStatus batteryStatus)
        {
            // BeginInvoke queues the redraw and returns at once, so the reading thread never waits
            // on the UI.
            Dispatcher.BeginInvoke(new Action(() => ShowBattery(batteryStatus)));
        }

        public void DidReceiveNoiseControlState(NoiseControls noiseControls)
        {
            Dispatcher.BeginInvoke(new Action(() => UpdateNoiseControlsUI(noiseControls)));
        }

        public void DidReceiveLightingState(LightingSyncType lightingSyncType)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The checkbox is made visible here and is never hidden again in this class. Any
                // value other than On, such as Off_SOC, shows as unchecked.
                EarbudLightsCheckBox.Visibility = Visibility.Visible;
                EarbudLightsCheckBox.IsChecked = lightingSyncType == LightingSyncType.On;
            }));
        }

        public void DidReceivePlacementStatus(GBPlacementStatus placementStatusLeft, GBPlacementStatus placementStatusRight)
        {
            Dispatcher.BeginInvoke(new Action(() => ShowPlacement(placementStatusLeft, placementStatusRight)));
        }

        public void DidReceiveTouchControls(TouchControls touchControls)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Replaces the whole object, so later UpdateTouchControlsTs calls patch the
                // received one.
                this.touchControls = touchControls;
                ShowTouchControls();
            }));
        }

        private void ShowBattery(GBBatteryStatus batteryStatus)
        {
            // For example, charges 90, 80 and 40 give the three localized labels followed by 90%,
            // 80% and 40%, separated by three spaces.
            BatteryTextBlock.Text = $"{Locales.GetLocalString("battery_left")} {batteryStatus.leftBudCharge}%   " +
                $"{Locales.GetLocalString("battery_right")} {batteryStatus.rightBudCharge}%   " +
                $"{Locales.GetLocalString("battery_case")} {batteryStatus.cradleCharge}%";
        }

        private void ShowNoiseControl()
        {
            for (int i = 0; i < noiseControlButtons.Length; i++)
            {
                // Checks exactly the button whose index equals the mode's number and unchecks the
                // rest. A mode outside 0 to 3 leaves all four unchecked.
                noiseControlButtons[i].IsChecked = i == (int)noiseControls.noiseControlType;
            }
        }

        /// <summary>
        /// Touch controls are on while the touchpad lock state is Off.
        /// </summary>
        private void ShowTouchControls()
        {
            TouchControlsCheckBox.IsChecked = touchControls.touchControlState == TouchControlType.Off;
        }

        /// <summary>
        /// The noise controls need an earbud in an ear, and both unless the device allows noise
        /// control with one.
        /// </summary>
        private void ShowPlacement(GBPlacementStatus left, GBPlacementStatus right)
        {
            // Only IN_EAR counts, so any other status, such as IN_OPEN_CASE or OUTSIDE, counts as
            // out.
            int inEar = (left == GBPlacementStatus.IN_EAR ? 1 : 0) + (right == GBPlacementStatus.IN_EAR ? 1 : 0);
            // No earbud in gives the at-least-one hint, and one earbud in gives the both-earbuds
            // hint unless ncWithOneBud is set. Otherwise hint is null. For example, left IN_EAR,
            // right OUTSIDE and ncWithOneBud false show the both-earbuds hint and disable all four
            // buttons.
            string hint = inEar == 0 ? Locales.GetLocalString("dream_wmgr_body_put_in_at_least_one_earbud_to_use_noise_controls")
                : inEar == 1 && !extendedStatus.ncWithOneBud ? Locales.GetLocalString("dream_wmgr_body_put_in_both_earbuds_to_use_noise_controls")
                : null;
            foreach (RadioButton button in noiseControlButtons)
            {
                button.IsEnabled = hint == null;
            }
            NoiseControlsHintTextBlock.Text = hint;
            // A null hint clears the text and collapses the block, so it takes no space.
            NoiseControlsHintTextBlock.Visibility = hint == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ShowBesideTray()
        {
            Show();
            Rect workArea = SystemParameters.WorkArea;
            // Places the window's bottom-right corner 12 units inside the bottom-right corner of
            // the work area, which is the part of the screen the taskbar does not cover.
            Left = workArea.Right - ActualWidth - 12;
            Top = workArea.Bottom - ActualHeight - 12;
            // Activating gives the window focus, so the Deactivated handler hides it once the user
            // clicks elsewhere.
            Activate();
        }

        private void ControlPage_Deactivated(object sender, EventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// The page lives as long as its device's watcher, so closing only hides it.
        /// </summary>
        private void ControlPage_Closing(object sender, CancelEventArgs e)
        {
            // A closed WPF window cannot be shown again, so cancelling keeps it reusable for the
            // next tray click.
            e.Cancel = true;
            Hide();
        }

        private void NoiseControlRadioButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's position in noiseControlButtons becomes the mode. The device is
            // told first, then the manager app through ManagerCommunicator, with the mode as a
            // byte and the device Id.
            noiseControls.noiseControlType = (NoiseControlType)Array.IndexOf(noiseControlButtons, sender);
            noiseControlMessageSender.SendEntity(noiseControls, device.DeviceType);
            ManagerCommunicator.SharedInstance.SendNoiseControlUIUpdateMessage((byte)noiseControls.noiseControlType, device.Id);
        }

        private void TouchControlsCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Checked means touch controls on, which is lock state Off; this inverts
            // ShowTouchControls. The device type decides whether the sender writes one byte or
            // seven.
            touchControls.touchControlState = TouchControlsCheckBox.IsChecked == true ? TouchControlType.Off : TouchControlType.On;
            touchControlsStatusSender.SendMessage(touchControls, device.DeviceType);
        }

        private void EarbudLightsCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Builds a fresh entity from the checkbox each time, so only On or Off is ever sent.
            lightingStateSender.SendEntity(new LightingSyncEntity { lightingSyncType = EarbudLightsCheckBox.IsChecked == true ? LightingSyncType.On : LightingSyncType.Off });
        }

        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Disconnects by the paired device's Bluetooth address; this handler does not itself
            // hide the window or the icon.
            commManager.Disconnect(pairedDevice.BluetoothAddress);
        }
    }
}
