namespace AcadRibbon
{
    internal partial class ApiServer
    {
        private sealed partial class CallbackState
        {
            /// <summary>
            /// Runs on the main thread. The requested layout and document are thread-static and were
            /// set on the pool thread, so the captured scope is restored here before the callback.
            /// </summary>
            public object Run()
            {
                Session.Restore();
                return Callback();
            }
        }
    }
}
