using System.Reflection;
using System.Windows.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolleRia.Tests
{
    // Mono's WindowsFormsSynchronizationContext posts every continuation to one static control made
    // on the first thread that touched it, and tests run on changing threads. A test that awaits
    // through the launcher's UI code moves that control to its own thread first, so its DoEvents
    // runs them, as the app's message loop would.
    static class UiThread
    {
        public static void Here()
        {
            var c = new Control(); c.CreateControl();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, c);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }
    }
}
