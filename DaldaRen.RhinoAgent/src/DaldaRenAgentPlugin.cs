/*
 * Rhino plug-in that exposes its instance statically and closes the current agent window when
 * Rhino closes or the plug-in shuts down; the closing handler is attached on load and detached on
 * shutdown.
 */
using Rhino;

namespace DaldaRen.RhinoAgent
{
    public sealed class DaldaRenAgentPlugin : Rhino.PlugIns.PlugIn
    {
        public DaldaRenAgentPlugin()
        {
            Instance = this;
        }

        /// <summary>
        /// Holds a null placeholder until the constructor assigns it.
        /// </summary>
        public static DaldaRenAgentPlugin Instance { get; private set; } = default!;

        protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
        {
            RhinoApp.Closing += OnRhinoClosing;
            return Rhino.PlugIns.LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            RhinoApp.Closing -= OnRhinoClosing;
            AgentWindow.CloseCurrent();
            base.OnShutdown();
        }

        private static void OnRhinoClosing(object? sender, EventArgs e)
        {
            AgentWindow.CloseCurrent();
        }
    }
}
