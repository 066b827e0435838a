/*
 * Each time the host displays the plugin, it creates and starts a new Norvilia.StartPlugin with the
 * host's parameters.
 */
using ToolCore;
using HtmlAgilityPack;

namespace PullMainPic {
    class SimplePlugin : IPlugin {
        public static PluginParam pluginParam;

        public void Close() {
        }

        public void Display(PluginParam param) {
            pluginParam = param;
            new Norvilia.StartPlugin(param).Start();

        }

        public string[] GetDependencies() {
            return null;
        }


    }
}
