// Stand-in for the Eto.Forms platform that Rhino supplies to its panels (no registry serves an Eto
// platform package). Its handlers keep their values and draw nothing, but raise what real platforms
// raise: SelectedIndexChanged, CheckedChanged, ValueChanged and EnabledChanged whenever the value
// changes, from code too; a NumericStepper keeps its Value within MinValue..MaxValue; Invalidate
// paints a Drawable through a Graphics that draws nothing. The host can press a control as a
// user's click would.
using System;
using System.Collections.Generic;
using System.Reflection;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace EtoPlatform
{
    public class StubPlatform : Platform
    {
        public override string ID => "Stub";

        public StubPlatform()
        {
            foreach (Type t in new[]
            {
                typeof(Panel.IHandler), typeof(TableLayout.IHandler), typeof(Drawable.IHandler), typeof(DropDown.IHandler),
                typeof(Button.IHandler), typeof(CheckBox.IHandler), typeof(Label.IHandler), typeof(NumericStepper.IHandler),
                typeof(Graphics.IHandler), typeof(Pen.IHandler), typeof(SolidBrush.IHandler), typeof(SystemColors.IHandler),
                typeof(Cursor.IHandler), typeof(Application.IHandler),
            })
                Add(t, () => DispatchProxy.Create(t, typeof(Handler)));
        }

        /// <summary>Makes this the Eto platform, with its application, once.</summary>
        public static void Start()
        {
            if (Instance is StubPlatform) return;
            var platform = new StubPlatform();
            Initialize(platform);
            new Application(platform).Attach();
        }

        /// <summary>Presses the primary mouse button on the control, as a user's click does.</summary>
        public static void Press(Control control, PointF location = default) =>
            Callback<Control.ICallback>(control).OnMouseDown(control, new MouseEventArgs(MouseButtons.Primary, Keys.None, location, null, 1f));

        internal static T Callback<T>(Widget widget) where T : class => ((ICallbackSource)widget).Callback as T;
    }

    /// <summary>Any handler: properties are kept by name, methods do nothing.</summary>
    public class Handler : DispatchProxy
    {
        readonly Dictionary<string, object> _values = new();

        protected override object Invoke(MethodInfo method, object[] args)
        {
            string name = method.Name;
            if (name.StartsWith("get_") && args.Length == 0) return Get(name.Substring(4), method.ReturnType);
            if (name.StartsWith("set_") && args.Length == 1) { Set(name.Substring(4), args[0]); return null; }
            if (name == "Invalidate") Paint();
            // The application runs what is handed to it at once.
            if ((name == "Invoke" || name == "AsyncInvoke") && args[0] is Action action) action();
            // Shared handlers (pens, brushes) create their platform object.
            if (method.ReturnType == typeof(object)) return new object();
            return Default(method.ReturnType);
        }

        Widget Widget => Get("Widget", typeof(Widget)) as Widget;

        object Get(string name, Type type)
        {
            if (_values.TryGetValue(name, out object v)) return v;
            return name switch
            {
                "Visible" or "Enabled" => true,
                "SelectedIndex" => -1,
                "MinValue" => double.MinValue,
                "MaxValue" => double.MaxValue,
                _ => Default(type),
            };
        }

        void Set(string name, object value)
        {
            if (name == "Value" || name == "MinValue" || name == "MaxValue")
            {
                double before = (double)Get("Value", typeof(double));
                _values[name] = value;
                double clamped = Math.Min(Math.Max((double)Get("Value", typeof(double)), (double)Get("MinValue", typeof(double))), (double)Get("MaxValue", typeof(double)));
                _values["Value"] = clamped;
                if (before != clamped) StubPlatform.Callback<NumericStepper.ICallback>(Widget)?.OnValueChanged((NumericStepper)Widget, EventArgs.Empty);
                return;
            }
            object old = Get(name, value?.GetType() ?? typeof(object));
            _values[name] = value;
            if (Equals(old, value) || Widget == null) return;
            if (name == "SelectedIndex") StubPlatform.Callback<ListControl.ICallback>(Widget)?.OnSelectedIndexChanged((ListControl)Widget, EventArgs.Empty);
            else if (name == "Checked") StubPlatform.Callback<CheckBox.ICallback>(Widget)?.OnCheckedChanged((CheckBox)Widget, EventArgs.Empty);
            else if (name == "Enabled") StubPlatform.Callback<Control.ICallback>(Widget)?.OnEnabledChanged((Control)Widget, EventArgs.Empty);
        }

        void Paint()
        {
            if (Widget is not Drawable drawable) return;
            var graphics = new Graphics((Graphics.IHandler)DispatchProxy.Create(typeof(Graphics.IHandler), typeof(Handler)));
            StubPlatform.Callback<Drawable.ICallback>(drawable)?.OnPaint(drawable, new PaintEventArgs(graphics, new RectangleF(0, 0, drawable.Width, drawable.Height)));
        }

        static object Default(Type type)
        {
            if (type == typeof(void)) return null;
            if (type.IsValueType) return Activator.CreateInstance(type);
            // Empty sequences rather than null, so callers can enumerate them.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return Array.CreateInstance(type.GetGenericArguments()[0], 0);
            return null;
        }
    }
}
