// Stand-in for Il2CppSystem's delegate types (Delegate, Action, Action<T>): runtime
// delegates made from managed ones, combinable with + and - (so += and -= work on event fields).
namespace Il2CppSystem;

public class Delegate : Object
{
    public Delegate() { }

    public Delegate(IntPtr pointer) : base(pointer) { }

    protected Delegate(System.Delegate managed) => Managed = managed;

    // The managed delegate (possibly a multicast list) this one invokes.
    public System.Delegate Managed { get; protected set; }

    /// <summary>
    /// A delegate made from a pointer has no Managed here, so invoking it does nothing and returns
    /// null.
    /// </summary>
    public object DynamicInvoke(params object[] args) => Managed?.DynamicInvoke(args);
}

public class Action : Delegate
{
    public Action() { }

    public Action(IntPtr pointer) : base(pointer) { }

    public Action(System.Action action) : base(action) { }

    public void Invoke() => ((System.Action)Managed)?.Invoke();

    public static implicit operator Action(System.Action action) => action == null ? null : new Action(action);

    public static Action operator +(Action a, Action b) =>
        Wrap((System.Action)System.Delegate.Combine(a?.Managed, b?.Managed));

    public static Action operator -(Action a, Action b) =>
        Wrap((System.Action)System.Delegate.Remove(a?.Managed, b?.Managed));

    private static Action Wrap(System.Action action) => action == null ? null : new Action(action);
}

public class Action<T> : Delegate
{
    public Action() { }

    public Action(IntPtr pointer) : base(pointer) { }

    public Action(System.Action<T> action) : base(action) { }

    public void Invoke(T arg) => ((System.Action<T>)Managed)?.Invoke(arg);

    public static implicit operator Action<T>(System.Action<T> action) => action == null ? null : new Action<T>(action);

    public static Action<T> operator +(Action<T> a, Action<T> b) =>
        Wrap((System.Action<T>)System.Delegate.Combine(a?.Managed, b?.Managed));

    public static Action<T> operator -(Action<T> a, Action<T> b) =>
        Wrap((System.Action<T>)System.Delegate.Remove(a?.Managed, b?.Managed));

    private static Action<T> Wrap(System.Action<T> action) => action == null ? null : new Action<T>(action);
}
