// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime, Colors, GraphicsInterface).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime {
    public interface IExtensionApplication {
        void Initialize();
        /// <summary>
        /// The host here never calls Terminate; AutoCAD calls it on shutdown.
        /// </summary>
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CommandMethodAttribute : Attribute {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class LispFunctionAttribute : Attribute {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.Colors {
    /// <summary>A colour index (256 is by layer) or a true colour.</summary>
    public class Color {
        short _index;
        System.Drawing.Color _rgb;
        internal bool IsRgb { get; private set; }

        public static Color FromRgb(byte red, byte green, byte blue) {
            return new Color { IsRgb = true, _rgb = System.Drawing.Color.FromArgb(red, green, blue) };
        }
        internal static Color FromColorIndex(short index) { return new Color { _index = index }; }
        public short ColorIndex => _index;
        /// <summary>
        /// For an index colour this stub gives an empty System.Drawing.Color, while AutoCAD returns
        /// the index's RGB value.
        /// </summary>
        public System.Drawing.Color ColorValue => _rgb;
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface {
    public enum TransientDrawingMode { DirectShortTerm }

    public class Drawable { }

    /// <summary>Keeps the transients added until they are erased; nothing is drawn.</summary>
    public class TransientManager {
        internal readonly List<Drawable> Transients = new List<Drawable>();
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) {
            Transients.Add(drawable);
            return true;
        }
        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) {
            return Transients.Remove(drawable);
        }
    }
}
