using System.Collections.Generic;

namespace PriroNix.Ia.Mcp
{
    /// <summary>Herramientas creativas del catálogo MCP.</summary>
    internal static class RevitMcpCreativeTools
    {
        /// <summary>
        /// Ningún archivo del proyecto nombra ni describe una herramienta creativa: el catálogo
        /// las deja en su sitio (RevitMcpTools.BuildAll), pero de momento no hay ninguna.
        /// </summary>
        public static List<McpTool> BuildAll() => new List<McpTool>();
    }
}
