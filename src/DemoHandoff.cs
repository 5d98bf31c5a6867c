// Stand-in (see README): the demo program that hands over to this one is not in this repo, and
// nothing here tells what it hands over beyond the identity that DemoDiscountIdentity reads in
// place. Run is called for --internal-demo-handoff and after activation at every start; it must
// not throw, touches no WPF type and passes no licence check, so it does nothing.
namespace DesktopFir {
    internal static class DemoHandoff {
        internal static void Run() { }
    }
}
