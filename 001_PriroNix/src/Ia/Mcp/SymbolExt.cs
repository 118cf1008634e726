/*
 * Gives a Revit family symbol a display label joining its family and type names; a null symbol
 * yields null.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PriroNix.Ia.Mcp
{
    internal static class SymbolExt
    {
        /// <summary>
        /// Family "Door" with type "A" gives "Door · A".
        /// </summary>
        public static string Nombre(this FamilySymbol s) => s != null ? s.FamilyName + " · " + s.Name : null;
    }
}
