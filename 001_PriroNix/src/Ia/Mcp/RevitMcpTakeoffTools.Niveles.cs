using Autodesk.Revit.DB;

namespace PriroNix.Ia.Mcp
{
    internal static partial class RevitMcpTakeoffTools
    {
        // Parámetros de fábrica que guardan el nivel de un elemento cuando su LevelId no lo dice.
        private static readonly BuiltInParameter[] ParametrosDeNivel =
        {
            BuiltInParameter.LEVEL_PARAM,
            BuiltInParameter.FAMILY_LEVEL_PARAM,
            BuiltInParameter.WALL_BASE_CONSTRAINT,
            BuiltInParameter.SCHEDULE_LEVEL_PARAM,
            BuiltInParameter.ROOM_LEVEL_ID,
        };

        /// <summary>El nombre del nivel del elemento: el de su LevelId y, si no tiene, el de su parámetro de nivel.</summary>
        private static string NombreNivel(Document doc, Element e)
        {
            try
            {
                // A LevelId that resolves to a Level wins. A null element falls through to the
                // parameter loop and ends in the placeholder.
                if (e?.LevelId != null && doc.GetElement(e.LevelId) is Level nivel) return nivel.Name;
                foreach (BuiltInParameter bip in ParametrosDeNivel)
                {
                    Parameter p = e?.get_Parameter(bip);
                    if (p == null || !p.HasValue) continue;
                    if (p.StorageType == StorageType.ElementId && doc.GetElement(p.AsElementId()) is Level porParametro)
                        return porParametro.Name;
                    // A level parameter stored as text or a number still gives a name, as long as
                    // its shown text is not blank.
                    string texto = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(texto)) return texto;
                }
            }
            catch { }
            // Also reached when any Revit call throws, because the catch swallows it.
            return "(sin nivel)";
        }
    }
}
