[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolleRia.Tests
{
    // Mono's WindowsFormsSynchronizationContext posts every continuation to one control made on the
    // first thread that touches it, and tests run on changing threads; so that thread is made here,
    // before any test, and keeps a message loop running for the whole run.
    static class UiPump
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
            using var ready = new ManualResetEventSlim();
            new Thread(() => { _ = new System.Windows.Forms.WindowsFormsSynchronizationContext(); ready.Set(); System.Windows.Forms.Application.Run(); }) { IsBackground = true }.Start();
            ready.Wait();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}
