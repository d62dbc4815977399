using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace Fuzor_Navisworks
{
    // This command sets/resets the currently selected tool to the custom
    // tool plugin
    [Plugin("Fuzor_Navisworks.PlaceQR", "DALNEVO", DisplayName = "Place QR")]
    public class EnableToolPluginExample : AddInPlugin
    {
        // Default to setting custom tool
        private static bool enable;

        /// <summary>
        /// Called by the tool after placing a marker so the next click on the command re-enables
        /// the tool instead of reverting it.
        /// </summary>
        public static void Disable()
        {
            enable = false;
        }

        /// <summary>
        /// Toggles between the custom point tool and the built-in Select tool.
        /// </summary>
        public override int Execute(params string[] parameters)
        {
            if (enable)
            {
                // swap to default Select tool
                Application.MainDocument.Tool.Value = Tool.Select;
            }
            else
            {
                // Obtain the registration record associate with this plugin
                var record = (ToolPluginRecord)Application.Plugins.FindPlugin(
                    "Fuzor_Navisworks.SelectPointToolPlugin.DALNEVO");

                // A user needs to toggle the tool at least once after loading the
                // plugin before the tool will be available
                Application.MainDocument.Tool.SetCustomToolPlugin(
                    record.LoadPlugin());
            }
            // Toggle the tool
            enable = !enable;

            return 0;
        }
    }
}
