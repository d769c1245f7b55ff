// Stand-in for the Rhino host (RhinoCommon), not the real library: the host's Eto platform, timers and screen only.
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.Runtime;

internal sealed class EtoPlatform : Platform
{
    private static readonly List<TimerHandler> s_started = [];

    public EtoPlatform()
    {
        Add<UITimer.IHandler>(() => new TimerHandler());
        Add<Screen.IScreensHandler>(() => new ScreensHandler());
    }

    public override string ID => "BravaVexHost";

    /// <summary>
    /// Timers fire only when Tick is called, and an overdue timer fires once per call however late
    /// it is. Eto's timers fire on their own clock.
    /// </summary>
    internal static void Tick()
    {
        foreach (var timer in s_started.ToList())
            if (timer.Due <= DateTime.UtcNow && s_started.Contains(timer))
            {
                timer.Due = DateTime.UtcNow.AddSeconds(timer.Interval);
                ((UITimer.ICallback)timer.Callback).OnElapsed(timer.Widget, EventArgs.Empty);
            }
    }

    private sealed class TimerHandler : WidgetHandler<UITimer>, UITimer.IHandler
    {
        internal DateTime Due;
        public double Interval { get; set; } = 1;
        public new object Callback => base.Callback;

        public void Start()
        {
            Due = DateTime.UtcNow.AddSeconds(Interval);
            if (!s_started.Contains(this)) s_started.Add(this);
        }

        public void Stop() => s_started.Remove(this);
    }

    private sealed class ScreensHandler : Screen.IScreensHandler
    {
        public IEnumerable<Screen> Screens => [PrimaryScreen];
        public Screen PrimaryScreen { get; } = new(new ScreenHandler());
    }

    private sealed class ScreenHandler : WidgetHandler<Screen>, Screen.IHandler
    {
        public float Scale => 1;
        public float RealScale => 1;
        public int BitsPerPixel => 32;
        public RectangleF Bounds => new(0, 0, 1000, 800);
        public RectangleF WorkingArea => Bounds;
        public bool IsPrimary => true;
        public Image? GetImage(RectangleF rect) => null;
    }
}
