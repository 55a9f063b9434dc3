/*
 * Shows live readings from the first XInput controller slot and measures stick drift. A 33 ms
 * dispatcher timer calls Poll, which reads the pad and moves the stick knobs, trigger bars and
 * button highlights. Calibrate_Click only opens a 1.6 s window and resets the maxima. Poll records
 * the largest raw stick deflection during that window and then sets the verdict and _hasDrift,
 * which Save_Click needs before it reports a score. Vibrate_Click runs both motors and uses a
 * second timer to zero them after 500 ms; StopAll stops both timers and zeroes the motors.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DallaTo.Core;

namespace DallaTo.Views.Diagnostics.Tests
{
    public partial class GamepadTest : TestControlBase
    {
        /// <summary>
        /// Sequential layout keeps the field order and sizes of the native XInput gamepad block: a
        /// button bitmask, two 0–255 triggers and four signed stick axes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XINPUT_GAMEPAD
        {
            public ushort wButtons;
            public byte bLeftTrigger;
            public byte bRightTrigger;
            public short sThumbLX;
            public short sThumbLY;
            public short sThumbRX;
            public short sThumbRY;
        }

        /// <summary>
        /// Poll reads only Gamepad; the packet number is never used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XINPUT_STATE
        {
            public uint dwPacketNumber;
            public XINPUT_GAMEPAD Gamepad;
        }

        /// <summary>
        /// Each motor speed runs from 0 to 65535; both at 0 turns vibration off.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XINPUT_VIBRATION
        {
            public ushort wLeftMotorSpeed;
            public ushort wRightMotorSpeed;
        }

        /// <summary>
        /// XInput calls return 0 on success, and Poll and Vibrate_Click treat any other code as no
        /// controller.
        /// </summary>
        private const uint ErrorSuccess = 0;
        /// <summary>
        /// SetButtons ANDs these bits against wButtons; the d-pad uses the lowest four bits and the
        /// face buttons the top four.
        /// </summary>
        private const ushort PadBtnDpadUp = 0x0001;
        private const ushort PadBtnDpadDown = 0x0002;
        private const ushort PadBtnDpadLeft = 0x0004;
        private const ushort PadBtnDpadRight = 0x0008;
        private const ushort PadBtnStart = 0x0010;
        private const ushort PadBtnBack = 0x0020;
        private const ushort PadBtnLeftThumb = 0x0040;
        private const ushort PadBtnRightThumb = 0x0080;
        private const ushort PadBtnLeftShoulder = 0x0100;
        private const ushort PadBtnRightShoulder = 0x0200;
        private const ushort PadBtnA = 0x1000;
        private const ushort PadBtnB = 0x2000;
        private const ushort PadBtnX = 0x4000;
        private const ushort PadBtnY = 0x8000;

        /// <summary>
        /// _timer drives Poll and _vibrateTimer ends a vibration pulse; StopAll sets both to null.
        /// </summary>
        private DispatcherTimer _timer;
        private DispatcherTimer _vibrateTimer;
        /// <summary>
        /// Start checks this flag, so a second call cannot add another polling timer.
        /// </summary>
        private bool _running;
        /// <summary>
        /// _calibrationStart holds UtcNow ticks for the window; each drift maximum is a stick
        /// magnitude from 0 up to about 1.414, because both axes are clamped to ±1.
        /// </summary>
        private bool _calibrating;
        private long _calibrationStart;
        private double _maxDriftLeft;
        private double _maxDriftRight;
        private bool _hasDrift;

        /// <summary>
        /// Every call passes user index 0. If the DLL cannot be loaded, the call throws, which the
        /// surrounding try blocks catch.
        /// </summary>
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState(uint dwUserIndex, out XINPUT_STATE pState);

        [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")]
        private static extern uint XInputSetState(uint dwUserIndex, ref XINPUT_VIBRATION pVibration);

        public GamepadTest()
        {
            InitializeComponent();
        }

        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            Start();
        }

        /// <summary>
        /// Clearing _running lets a later Start build a new timer. The zero-speed write stops the
        /// motors if a pulse was cut off, and any native-call error is ignored.
        /// </summary>
        public override void StopAll()
        {
            _running = false;
            if (_timer != null) { _timer.Stop(); _timer = null; }
            if (_vibrateTimer != null) { _vibrateTimer.Stop(); _vibrateTimer = null; }
            try
            {
                XINPUT_VIBRATION stop = new XINPUT_VIBRATION { wLeftMotorSpeed = 0, wRightMotorSpeed = 0 };
                XInputSetState(0, ref stop);
            }
            catch { }
        }

        private void Start()
        {
            if (_running) return;
            _running = true;
            // 33 ms is about 30 Hz, which matches the rate shown in ConnectionSub.
            _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += (s, e) => Poll();
            _timer.Start();
            StatusText.Text = "Movi los sticks y presiona los botones. Para medir drift, solta los sticks y toca Calibrar.";
        }

        private void Poll()
        {
            XINPUT_STATE state;
            uint result;
            try { result = XInputGetState(0, out state); }
            catch (Exception ex)
            {
                ConnectionText.Text = "No se pudo leer el mando";
                ConnectionSub.Text = ex.Message;
                return;
            }

            // On a failed read the state is passed with connected false, so its contents are
            // ignored and every highlight is cleared.
            if (result != ErrorSuccess)
            {
                ConnectionText.Text = "No se detecto ningun mando XInput";
                ConnectionSub.Text = "Conecta un mando Xbox o compatible por USB / Bluetooth y volve a intentar.";
                ConnectionText.Foreground = Ui.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154));
                SetButtons(state, false);
                return;
            }

            ConnectionText.Text = "Mando conectado";
            ConnectionSub.Text = "XInput 1 · datos en vivo a 30 Hz";
            ConnectionText.Foreground = Ui.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153));

            XINPUT_GAMEPAD gp = state.Gamepad;
            double lx = Normalize(gp.sThumbLX);
            double ly = Normalize(gp.sThumbLY);
            double rx = Normalize(gp.sThumbRX);
            double ry = Normalize(gp.sThumbRY);

            SetKnob(LeftCanvas, LeftKnob, lx, ly);
            SetKnob(RightCanvas, RightKnob, rx, ry);
            SetTrigger(LeftTriggerFill, LeftTriggerValue, gp.bLeftTrigger);
            SetTrigger(RightTriggerFill, RightTriggerValue, gp.bRightTrigger);
            SetButtons(state, true);

            // Deflections are measured with RawAxis, not Normalize, so movement inside the 6 %
            // dead zone still counts. For example, sThumbLX 1000 with LY 0 gives 0.0305, which is
            // about 3.1 %.
            if (_calibrating)
            {
                double clx = RawAxis(gp.sThumbLX), cly = RawAxis(gp.sThumbLY);
                double crx = RawAxis(gp.sThumbRX), cry = RawAxis(gp.sThumbRY);
                double dl = Math.Sqrt(clx * clx + cly * cly);
                double dr = Math.Sqrt(crx * crx + cry * cry);
                if (dl > _maxDriftLeft) _maxDriftLeft = dl;
                if (dr > _maxDriftRight) _maxDriftRight = dr;
                // The window closes on the first Poll after 1600 ms, so a measurement lasts about
                // 1.6 to 1.63 s.
                if ((DateTime.UtcNow - new DateTime(_calibrationStart, DateTimeKind.Utc)).TotalMilliseconds >= 1600)
                {
                    _calibrating = false;
                    _hasDrift = true;
                    // Each stick is rounded to one decimal percent, and the worse stick decides
                    // the result. For example, 1.2 and 4.0 fail the under-2.5 test but pass
                    // under-6, which gives the slight-drift verdict.
                    double dlPct = Math.Round(_maxDriftLeft * 100, 1);
                    double drPct = Math.Round(_maxDriftRight * 100, 1);
                    DriftLeftValue.Text = dlPct.ToString("0.0") + " %";
                    DriftRightValue.Text = drPct.ToString("0.0") + " %";
                    string verdict;
                    if (dlPct < 2.5 && drPct < 2.5) verdict = "Sticks centrados, sin drift";
                    else if (dlPct < 6 && drPct < 6) verdict = "Drift leve";
                    else verdict = "Drift alto: conviene calibrar el mando";
                    DriftStateValue.Text = verdict;
                    // The same two thresholds pick the green, amber or red brush.
                    DriftStateValue.Foreground = (dlPct < 2.5 && drPct < 2.5)
                        ? Ui.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153))
                        : (dlPct < 6 && drPct < 6)
                            ? Ui.ThemeBrush("WarningBrush", Color.FromRgb(251, 191, 36))
                            : Ui.ThemeBrush("DangerBrush", Color.FromRgb(248, 113, 113));
                    StatusText.Text = "Calibracion terminada. Si el drift es alto podes usar la calibracion oficial del mando (DualSense: app de Sony; Xbox: app Accesorios de Xbox).";
                }
            }
        }

        private static double Normalize(short value)
        {
            double n = RawAxis(value);
            // Readings under 6 % of full travel become zero for the on-screen knobs; drift is
            // measured from RawAxis instead.
            if (Math.Abs(n) < 0.06) n = 0;
            return n;
        }

        /// <summary>
        /// The axis is divided by 32767 and clamped; −32768 gives −1.00003, which becomes −1.
        /// </summary>
        private static double RawAxis(short value)
        {
            return Math.Max(-1.0, Math.Min(1.0, value / 32767.0));
        }

        /// <summary>
        /// The canvas is treated as square, because Width is used for both axes, and offset keeps
        /// the knob 14 px inside the edge. Y is subtracted because positive stick Y points up while
        /// Canvas.Top grows downward. For example, width 140 gives half 70 and offset 56, so x = 1
        /// puts the knob centre at 126.
        /// </summary>
        private static void SetKnob(Canvas canvas, FrameworkElement knob, double x, double y)
        {
            if (canvas == null || knob == null) return;
            double half = canvas.Width / 2.0;
            double offset = half - 14;
            Canvas.SetLeft(knob, half + x * offset - knob.Width / 2.0);
            Canvas.SetTop(knob, half - y * offset - knob.Height / 2.0);
        }

        /// <summary>
        /// For example, a trigger value of 128 gives 0.502, the label "50%" and a 55.2 px fill on
        /// the 110 px fallback track. The fallback is used while the parent Border has no measured
        /// width yet.
        /// </summary>
        private static void SetTrigger(Border fill, TextBlock label, byte value)
        {
            double n = value / 255.0;
            if (label != null) label.Text = Math.Round(n * 100).ToString() + "%";
            if (fill == null) return;
            Border track = fill.Parent as Border;
            double width = (track != null && track.ActualWidth > 1) ? track.ActualWidth : 110;
            fill.Width = Math.Max(0, n * width);
        }

        /// <summary>
        /// When disconnected, buttons is 0 and every border goes dark. The four d-pad bits share
        /// one border, and the text lists the directions held, such as "Arriba Izq", or "DPad" when
        /// none is held.
        /// </summary>
        private void SetButtons(XINPUT_STATE state, bool connected)
        {
            ushort buttons = connected ? state.Gamepad.wButtons : (ushort)0;
            Highlight(BtnA, (buttons & PadBtnA) != 0);
            Highlight(BtnB, (buttons & PadBtnB) != 0);
            Highlight(BtnX, (buttons & PadBtnX) != 0);
            Highlight(BtnY, (buttons & PadBtnY) != 0);
            Highlight(BtnLB, (buttons & PadBtnLeftShoulder) != 0);
            Highlight(BtnRB, (buttons & PadBtnRightShoulder) != 0);
            Highlight(BtnStart, (buttons & PadBtnStart) != 0);
            Highlight(BtnBack, (buttons & PadBtnBack) != 0);
            Highlight(BtnLS, (buttons & PadBtnLeftThumb) != 0);
            Highlight(BtnRS, (buttons & PadBtnRightThumb) != 0);
            bool dpad = (buttons & PadBtnDpadUp) != 0 || (buttons & PadBtnDpadDown) != 0 ||
                        (buttons & PadBtnDpadLeft) != 0 || (buttons & PadBtnDpadRight) != 0;
            Highlight(BtnDpad, dpad);
            if (DpadText != null)
            {
                string dirs = "";
                if ((buttons & PadBtnDpadUp) != 0) dirs += "Arriba ";
                if ((buttons & PadBtnDpadDown) != 0) dirs += "Abajo ";
                if ((buttons & PadBtnDpadLeft) != 0) dirs += "Izq ";
                if ((buttons & PadBtnDpadRight) != 0) dirs += "Der";
                DpadText.Text = dirs.Length > 0 ? dirs.Trim() : "DPad";
            }
        }

        /// <summary>
        /// A pressed button gets the theme accent brush, with a fallback colour; a released one
        /// gets a new faint white brush.
        /// </summary>
        private void Highlight(Border border, bool pressed)
        {
            if (border == null) return;
            border.Background = pressed
                ? Ui.ThemeBrush("AccentSoftBrush", Color.FromArgb(36, 124, 92, 255))
                : new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
        }

        /// <summary>
        /// Only state is set here and Poll does the measuring. A second click during the window
        /// restarts it from zero.
        /// </summary>
        private void Calibrate_Click(object sender, RoutedEventArgs e)
        {
            _calibrating = true;
            _calibrationStart = DateTime.UtcNow.Ticks;
            _maxDriftLeft = 0;
            _maxDriftRight = 0;
            DriftLeftValue.Text = "...";
            DriftRightValue.Text = "...";
            DriftStateValue.Text = "Midiendo (no toques los sticks)";
            StatusText.Text = "Midiendo drift durante 1,6 segundos. Solta los sticks y no los toques.";
        }

        /// <summary>
        /// Speeds are 30000 of 65535 on the left and 55000 on the right. A new click stops the
        /// previous stop-timer first, so repeated clicks stretch the pulse to 500 ms after the last
        /// click.
        /// </summary>
        private void Vibrate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                XINPUT_VIBRATION vib = new XINPUT_VIBRATION { wLeftMotorSpeed = 30000, wRightMotorSpeed = 55000 };
                uint result = XInputSetState(0, ref vib);
                if (result != ErrorSuccess)
                {
                    StatusText.Text = "No se pudo vibrar: conecta un mando XInput.";
                    return;
                }
                StatusText.Text = "Vibrando durante medio segundo...";
                if (_vibrateTimer != null) _vibrateTimer.Stop();
                _vibrateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _vibrateTimer.Tick += (s, ev) =>
                {
                    _vibrateTimer.Stop();
                    try
                    {
                        XINPUT_VIBRATION stop = new XINPUT_VIBRATION { wLeftMotorSpeed = 0, wRightMotorSpeed = 0 };
                        XInputSetState(0, ref stop);
                    }
                    catch { }
                };
                _vibrateTimer.Start();
            }
            catch (Exception ex)
            {
                StatusText.Text = "No se pudo vibrar: " + ex.Message;
            }
        }

        /// <summary>
        /// The score is 100 minus the worse stick's percentage, floored at 0. For example, drifts
        /// of 1.2 and 4.0 give worst 4.0 and score 96.0. The values come from the current maximum
        /// fields.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!_hasDrift)
            {
                StatusText.Text = "Primero calibra el drift (con los sticks en reposo) para guardar un resultado.";
                return;
            }
            double dl = Math.Round(_maxDriftLeft * 100, 1);
            double dr = Math.Round(_maxDriftRight * 100, 1);
            double worst = Math.Max(dl, dr);
            double score = Math.Max(0, 100.0 - worst);
            string headline = "Drift " + worst.ToString("0.0") + " %";
            string detail = "Drift izquierdo " + dl.ToString("0.0") + " % · derecho " + dr.ToString("0.0") + " %";
            ReportResult(headline, score, detail);
            StatusText.Text = "Resultado guardado: drift maximo " + worst.ToString("0.0") + " %.";
        }
    }
}
