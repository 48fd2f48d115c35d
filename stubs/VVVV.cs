// Stand-in for vvvv, the host program, which can't be had here: only the plug-in interfaces the
// nodes use, and the host's own part (create a node, connect pins, run frames, pick an enum entry)
// shared by the example and the tests.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using VVVV.Core.Logging;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.Streams;

namespace VVVV.Core.Logging
{
    public enum LogType { Debug, Message, Warning, Error }

    public interface ILogger
    {
        void Log(LogType type, string message);
    }
}

namespace VVVV.Utils.Streams
{
    public class SpreadStream
    {
        public bool IsChanged = true;
    }
}

namespace VVVV.PluginInterfaces.V1
{
    public enum TSliceMode { Dynamic }
    public enum TPinVisibility { True }

    public interface IPluginHost
    {
        void GetNodePath(bool useDescriptiveNames, out string path);
        void CreateEnumInput(string name, TSliceMode sliceMode, TPinVisibility visibility, out IEnumIn pin);
    }

    public interface IEnumIn
    {
        int SliceCount { get; }
        bool PinIsChanged { get; }
        void SetSubType(string enumName);
        void GetString(int slice, out string value);
    }
}

namespace VVVV.PluginInterfaces.V2
{
    public enum StringType { String, Filename }
    public enum PinVisibility { True, OnlyInspector }

    public interface IPluginEvaluate
    {
        void Evaluate(int SpreadMax);
    }

    public interface IPluginHost2 : IPluginHost
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginInfoAttribute : Attribute
    {
        public string Name, Category, Author, Tags;
        public bool AutoEvaluate;
    }

    public abstract class PinAttribute : Attribute
    {
        public string Name, DefaultString, FileMask;
        public double DefaultValue;
        public bool DefaultBoolean, IsBang;
        public StringType StringType;
        public PinVisibility Visibility;
        public int Order, BinOrder;
        protected PinAttribute(string name) { this.Name = name; }
    }

    public class InputAttribute : PinAttribute { public InputAttribute(string name) : base(name) { } }
    public class OutputAttribute : PinAttribute { public OutputAttribute(string name) : base(name) { } }

    public interface ISpread<T>
    {
        T this[int slice] { get; set; }
        int SliceCount { get; set; }
        SpreadStream Stream { get; }
    }

    // Slice i of a spread with n slices is slice i mod n.
    public class Spread<T> : ISpread<T>
    {
        private readonly List<T> FData = new List<T>();
        private readonly SpreadStream FStream = new SpreadStream();

        public virtual int SliceCount
        {
            get { return this.FData.Count; }
            set
            {
                if (value < this.FData.Count) this.FData.RemoveRange(value, this.FData.Count - value);
                while (this.FData.Count < value) this.FData.Add(default(T));
            }
        }

        public virtual T this[int slice]
        {
            get { return this.FData[this.Wrap(slice)]; }
            set { this.FData[this.Wrap(slice)] = value; this.FStream.IsChanged = true; }
        }

        public SpreadStream Stream => this.FStream;

        private int Wrap(int slice) { int n = this.FData.Count; return ((slice % n) + n) % n; }
    }

    // A node's pin; an input connected to an output reads the output's slices.
    public class Pin<T> : Spread<T>
    {
        public ISpread<T> Source;

        public bool IsConnected => this.Source != null;

        public override int SliceCount
        {
            get { return this.Source != null ? this.Source.SliceCount : base.SliceCount; }
            set { base.SliceCount = value; }
        }

        public override T this[int slice]
        {
            get { return this.Source != null ? this.Source[slice] : base[slice]; }
            set { base[slice] = value; }
        }
    }

    // The default entry of each enum, by name.
    public static class EnumManager
    {
        internal static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>();

        public static void UpdateEnum(string enumName, string defaultEntry, string[] entries)
        {
            // Only the default entry is kept; the entries argument is ignored here, unlike vvvv's
            // EnumManager, which records the enum's list of entries as well.
            Defaults[enumName] = defaultEntry;
        }
    }
}

namespace VVVV.Hosting
{
    // An enum input: follows its enum's default until a caller picks an entry.
    public class EnumPin : IEnumIn
    {
        internal string SubType, Picked;
        internal bool Changed = true;

        /// <summary>
        /// An enum input here always reports one slice, and GetString ignores its slice argument,
        /// unlike vvvv, where an enum input can hold a spread of entries.
        /// </summary>
        public int SliceCount => 1;
        public bool PinIsChanged => this.Changed;
        public void SetSubType(string enumName) { this.SubType = enumName; }
        public void GetString(int slice, out string value) { value = this.Picked ?? EnumManager.Defaults[this.SubType]; }
    }

    /// <summary>
    /// The host's part for one node: creates it as vvvv does and runs its frames.
    /// </summary>
    public class Host : IPluginHost2, ILogger
    {
        private static int NodeCount;

        public readonly object Node;
        public readonly Dictionary<string, object> Pins = new Dictionary<string, object>();
        private readonly List<object> Inputs = new List<object>();
        private readonly string Path = "/" + (++NodeCount);

        public Host(Type nodeType)
        {
            var ctor = nodeType.GetConstructors().FirstOrDefault(c => c.IsDefined(typeof(ImportingConstructorAttribute)));
            this.Node = ctor != null ? ctor.Invoke(new object[] { this }) : Activator.CreateInstance(nodeType);
            foreach (var f in nodeType.GetFields())
            {
                if (f.IsDefined(typeof(ImportAttribute))) f.SetValue(this.Node, this);
                var a = f.GetCustomAttribute<PinAttribute>();
                if (a == null) continue;
                var t = f.FieldType.GetGenericArguments()[0];
                var pin = Activator.CreateInstance(typeof(Pin<>).MakeGenericType(t));
                var list = (System.Collections.IList)pin.GetType().BaseType.GetField("FData", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pin);
                object value = t == typeof(string) ? (a.DefaultString ?? "") : t == typeof(bool) ? a.DefaultBoolean || a.DefaultValue != 0
                    : t.IsPrimitive ? Convert.ChangeType(a.DefaultValue, t) : t.IsValueType ? Activator.CreateInstance(t) : null;
                list.Add(value);
                f.SetValue(this.Node, pin);
                this.Pins[a.Name] = pin;
                if (a is InputAttribute) this.Inputs.Add(pin);
            }
            (this.Node as IPartImportsSatisfiedNotification)?.OnImportsSatisfied();
        }

        public Pin<T> Pin<T>(string name) => (Pin<T>)this.Pins[name];

        public void Connect(Host output, string outputName, string inputName)
        {
            var pin = this.Pins[inputName];
            pin.GetType().GetField("Source").SetValue(pin, output.Pins[outputName]);
        }

        public void Pick(string enumPin, string entry)
        {
            var pin = (EnumPin)this.Pins[enumPin];
            pin.Picked = entry;
            pin.Changed = true;
        }

        // One frame: Evaluate, then the inputs' change flags are cleared.
        public void Frame()
        {
            int spreadMax = this.Inputs.Max(p => (int)p.GetType().GetProperty("SliceCount").GetValue(p));
            ((IPluginEvaluate)this.Node).Evaluate(spreadMax);
            foreach (var p in this.Inputs)
            {
                if (p is EnumPin e) e.Changed = false;
                else ((SpreadStream)p.GetType().GetProperty("Stream").GetValue(p)).IsChanged = false;
            }
        }

        public void GetNodePath(bool useDescriptiveNames, out string path) { path = this.Path; }

        public void CreateEnumInput(string name, TSliceMode sliceMode, TPinVisibility visibility, out IEnumIn pin)
        {
            pin = new EnumPin();
            this.Pins[name] = pin;
            this.Inputs.Add(pin);
        }

        public void Log(LogType type, string message) { Console.WriteLine(type + ": " + message); }
    }
}
