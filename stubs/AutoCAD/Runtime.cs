// Stand-in for the AutoCAD .NET runtime types (Autodesk.AutoCAD.Runtime): the command attribute, command flags and RXObject/RXClass.
using System;
using System.Runtime.InteropServices;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        NoMultiple = 0x10,
        Session = 0x200000
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
            Flags = flags;
        }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>The runtime class of a managed type; derivation is the .NET type's.</summary>
    public sealed class RXClass
    {
        private readonly Type type;
        internal RXClass(Type type) { this.type = type; }
        public string Name => type.Name;
        public bool IsDerivedFrom(RXClass other) => other.type.IsAssignableFrom(type);
        internal bool Is(Type other) => other == type;
    }

    public abstract class RXObject : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public static RXClass GetClass(Type type) => new RXClass(type);

        /// <summary>Returns the object behind an unmanaged pointer that QueryX handed out.</summary>
        public static RXObject Create(IntPtr unmanagedPointer, bool autoDelete) =>
            (RXObject)GCHandle.FromIntPtr(unmanagedPointer).Target;

        /// <summary>The protocol extension this object's class offers for the given class, or zero.</summary>
        public IntPtr QueryX(RXClass protocolClass) => ProtocolExtension(protocolClass);

        internal virtual IntPtr ProtocolExtension(RXClass protocolClass) => IntPtr.Zero;

        internal static IntPtr PointerTo(RXObject target) => GCHandle.ToIntPtr(GCHandle.Alloc(target));

        public void Dispose() => IsDisposed = true;
    }
}
