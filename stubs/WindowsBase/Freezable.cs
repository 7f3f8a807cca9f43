/*
 * Stand-in for WPF's WindowsBase assembly, copied into the test output only: Mono has no WPF, and
 * its own WindowsBase throws NotImplementedException in Freezable.Freeze. It holds just what the
 * Core code calls, Freeze, which makes the object read-only. The program itself compiles and runs
 * against the real WPF.
 */
namespace System.Windows
{
    public abstract class Freezable
    {
        public bool IsFrozen { get; private set; }
        public void Freeze() { IsFrozen = true; }
    }
}
