using Autodesk.Revit.DB;

namespace PriroNix.Ia.Mcp;

internal static partial class RevitMcpTarrajeoTools
{
    private static readonly BuiltInParameter[] AnchoDeVano =
        { BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.GENERIC_WIDTH };

    private static readonly BuiltInParameter[] AltoDeVano =
        { BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WINDOW_HEIGHT, BuiltInParameter.FAMILY_HEIGHT_PARAM, BuiltInParameter.GENERIC_HEIGHT };

    /// <summary>
    /// Ancho (true) o alto (false) del hueco de una puerta o ventana, en pies: primero los
    /// parámetros del ejemplar y luego los de su tipo, los de fábrica antes que los de por nombre.
    /// 0 si no se sabe.
    /// </summary>
    private static double MedidaVano(FamilyInstance vano, bool ancho)
    {
        var fabrica = ancho ? AnchoDeVano : AltoDeVano;
        var nombres = ancho ? new[] { "Anchura", "Ancho", "Width" } : new[] { "Altura", "Alto", "Height" };
        // The instance is searched before its type, so a value set on the instance wins; a null
        // Symbol is skipped.
        foreach (var fuente in new Element?[] { vano, vano?.Symbol })
        {
            if (fuente == null) continue;
            foreach (var bip in fabrica)
                if (Longitud(fuente.get_Parameter(bip)) is double v) return v;
            foreach (var nombre in nombres)
                if (Longitud(fuente.LookupParameter(nombre)) is double v) return v;
        }
        // Zero means no size was found, and Agujerear then skips the opening.
        return 0;
    }

    /// <summary>
    /// Only a positive value stored as Double counts. Anything else yields null and the search
    /// moves on.
    /// </summary>
    private static double? Longitud(Parameter? p) =>
        p != null && p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() > 0 ? p.AsDouble() : null;
}
