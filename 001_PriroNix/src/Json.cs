using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroNix;

/// <summary>
/// Los mensajes con la página (y el mcp.json de ECOS-IA) en JSON, con Newtonsoft.Json por debajo.
/// Se escribe compacto, en el orden de los pares, sin espacio tras ':' y sin escapar '/'
/// (IaHost.Apagar busca <c>"pid":&lt;pid&gt;,</c> y TorreDex lee "url" tal cual).
/// Se lee a objetos sencillos: Dictionary&lt;string, object&gt; para un objeto, List&lt;object&gt;
/// para una lista, y string, double, bool o null para lo demás.
/// </summary>
internal static class Json
{
    private static readonly JsonSerializer Serializador = JsonSerializer.Create(new JsonSerializerSettings
    {
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
    });

    /// <summary>Un objeto JSON con los pares en su orden; un <see cref="JsonCrudo"/> va tal cual.</summary>
    public static string Objeto(params (string clave, object valor)[] pares)
    {
        // Its own writer rather than SerializeObject, so the pairs come out in the given order and
        // a repeated key is written as many times as it is given.
        var texto = new StringWriter(CultureInfo.InvariantCulture);
        using (var escritor = new JsonTextWriter(texto) { Formatting = Formatting.None })
        {
            escritor.WriteStartObject();
            foreach (var (clave, valor) in pares)
            {
                escritor.WritePropertyName(clave);
                // Each value goes through the shared serializer. A JsonCrudo therefore uses its
                // converter, and numbers are written with the invariant culture.
                Serializador.Serialize(escritor, valor);
            }
            escritor.WriteEndObject();
        }
        return texto.ToString();
    }

    /// <summary>El valor de un texto JSON. Las fechas quedan como texto y los números como double.</summary>
    public static object Leer(string json)
    {
        // With date parsing off, an ISO date stays exactly the text the page sent.
        using var lector = new JsonTextReader(new StringReader(json))
        {
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Double,
        };
        var raiz = JToken.ReadFrom(lector);
        return Valor(raiz);
    }

    /// <summary>El texto de una clave: "" si falta o es null; un número o un booleano, escrito como en JSON.</summary>
    public static string Txt(Dictionary<string, object> d, string clave)
    {
        if (!d.TryGetValue(clave, out var v) || v == null) return "";
        // Doubles use "R", so the digits round-trip: 0.1 gives "0.1" and 1234.0 gives "1234".
        return v switch
        {
            string s => s,
            bool b => b ? "true" : "false",
            double n => n.ToString("R", CultureInfo.InvariantCulture),
            System.IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => JsonConvert.SerializeObject(v, Formatting.None),
        };
    }

    /// <summary>Un booleano (true/false, o su texto); <paramref name="porDefecto"/> si falta o es otra cosa.</summary>
    public static bool Bool(Dictionary<string, object> d, string clave, bool porDefecto = false)
    {
        if (!d.TryGetValue(clave, out var v)) return porDefecto;
        if (v is bool b) return b;
        // The text is trimmed and parsed without regard to case, so " True " reads as true. "1" or
        // "yes" fall back to porDefecto.
        return v is string s && bool.TryParse(s.Trim(), out var t) ? t : porDefecto;
    }

    private static object Valor(JToken t)
    {
        switch (t.Type)
        {
            case JTokenType.Object:
                var d = new Dictionary<string, object>();
                foreach (var p in (JObject)t) d[p.Key] = Valor(p.Value);
                return d;
            case JTokenType.Array:
                var l = new List<object>();
                foreach (var x in (JArray)t) l.Add(Valor(x));
                return l;
            case JTokenType.Integer:
            case JTokenType.Float:
                // Every number becomes a double. 42 comes back as 42.0, and Txt writes it back as
                // "42".
                return (double)t;
            case JTokenType.Boolean:
                return (bool)t;
            case JTokenType.Null:
            case JTokenType.Undefined:
                return null;
            default:
                // Strings, and any other leaf token, come back as text.
                return ((JValue)t).Value?.ToString();
        }
    }
}
