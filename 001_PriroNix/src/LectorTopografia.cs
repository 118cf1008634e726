using System.Globalization;

namespace PriroNix;

/// <summary>
/// Lee el mensaje «crear-topografia» de EcosMapper (ya pasado por <see cref="Json.Leer"/>) a un
/// <see cref="PedidoTopografia"/>. Las claves son los nombres de sus miembros en camelCase
/// ("puntos", "viasSup", "cotaBase"…; en las curvas "p", "z", "cerrada", "mayor"; en los
/// rótulos "x", "y", "texto", "angulo"; en las mallas "nombre", "v", "f"). Lo que falta o llega
/// null queda vacío; un dato de otra forma lanza FormatException con un mensaje que se puede leer.
/// </summary>
internal static class LectorTopografia
{
    public static PedidoTopografia Leer(Dictionary<string, object> msg)
    {
        msg.TryGetValue("id", out var id);
        var p = new PedidoTopografia
        {
            Id = id,
            Nombre = Json.Txt(msg, "nombre"),
            Puntos = Numeros(msg, "puntos", 3, "x, y, z"),
            Borde = Numeros(msg, "borde", 2, "x, y"),
            Limite = Numeros(msg, "limite", 2, "x, y"),
            Nivel = Nivel(msg),
            TipoToposolid = Json.Txt(msg, "tipoToposolid"),
            Compartidas = Booleano(msg, "compartidas"),
            ForzarCompartidas = Booleano(msg, "forzarCompartidas"),
            Este = Numero(msg, "este"),
            Norte = Numero(msg, "norte"),
            CotaBase = Numero(msg, "cotaBase"),
            Zona = Json.Txt(msg, "zona"),
            ViasSup = Malla(msg, "viasSup"),
            Verdes = Malla(msg, "verdes"),
            Veredas = Malla(msg, "veredas"),
            Arboles = Malla(msg, "arboles"),
            Troncos = Malla(msg, "troncos"),
            Agua = Malla(msg, "agua"),
        };
        if (p.Puntos == null) throw new FormatException("faltan los puntos del terreno («puntos»).");

        foreach (var (c, nombre) in Objetos(msg, "curvas"))
            p.Curvas.Add(new CurvaNivel
            {
                P = Numeros(c, "p", 2, "x, y", nombre) ?? Array.Empty<double>(),
                Z = Numero(c, "z", nombre),
                Cerrada = Booleano(c, "cerrada", nombre),
                Mayor = Booleano(c, "mayor", nombre),
            });
        p.Vias.AddRange(Trazos(msg, "vias"));
        p.Flechas.AddRange(Trazos(msg, "flechas"));
        foreach (var (r, nombre) in Objetos(msg, "rotulos"))
            p.Rotulos.Add(new Rotulo
            {
                X = Numero(r, "x", nombre),
                Y = Numero(r, "y", nombre),
                Texto = Json.Txt(r, "texto"),
                Angulo = Numero(r, "angulo", nombre),
            });
        foreach (var (m, nombre) in Objetos(msg, "masas"))
            p.Masas.Add(MallaDe(m, nombre));
        return p;
    }

    // ---- piezas -------------------------------------------------------------

    // Lo que hay en la clave, o null si falta o llegó null.
    private static object Valor(Dictionary<string, object> d, string clave)
        => d.TryGetValue(clave, out var v) ? v : null;

    private static string Nombre(string donde, string clave) => donde == null ? clave : donde + "." + clave;

    private static double Numero(Dictionary<string, object> d, string clave, string donde = null)
    {
        var v = Valor(d, clave);
        if (v == null) return 0;
        return v is double n ? n : throw new FormatException($"«{Nombre(donde, clave)}» debe ser un número.");
    }

    private static bool Booleano(Dictionary<string, object> d, string clave, string donde = null)
    {
        var v = Valor(d, clave);
        if (v == null) return false;
        return v is bool b ? b : throw new FormatException($"«{Nombre(donde, clave)}» debe ser true o false.");
    }

    // Una lista de números de 'paso' en 'paso' (x, y o x, y, z); null si no vino.
    private static double[] Numeros(Dictionary<string, object> d, string clave, int paso, string forma, string donde = null)
        => Numeros(Valor(d, clave), Nombre(donde, clave), paso, forma);

    private static double[] Numeros(object v, string nombre, int paso, string forma)
    {
        if (v == null) return null;
        if (v is not List<object> lista || !lista.TrueForAll(x => x is double))
            throw new FormatException($"«{nombre}» debe ser una lista de números ({forma}…).");
        if (lista.Count % paso != 0)
            throw new FormatException($"«{nombre}» tiene {lista.Count} números: van de {paso} en {paso} ({forma}).");
        return lista.ConvertAll(x => (double)x).ToArray();
    }

    // Los objetos de una lista, cada uno con su nombre para los mensajes ("curvas[3]").
    private static List<(Dictionary<string, object>, string)> Objetos(Dictionary<string, object> d, string clave)
    {
        var v = Valor(d, clave);
        var res = new List<(Dictionary<string, object>, string)>();
        if (v == null) return res;
        if (v is not List<object> lista)
            throw new FormatException($"«{clave}» debe ser una lista.");
        for (int i = 0; i < lista.Count; i++)
        {
            if (lista[i] is not Dictionary<string, object> o)
                throw new FormatException($"«{clave}[{i}]» debe ser un objeto.");
            res.Add((o, $"{clave}[{i}]"));
        }
        return res;
    }

    // Una lista de polilíneas, cada una una lista de números x, y…
    private static List<double[]> Trazos(Dictionary<string, object> d, string clave)
    {
        var v = Valor(d, clave);
        var res = new List<double[]>();
        if (v == null) return res;
        if (v is not List<object> lista)
            throw new FormatException($"«{clave}» debe ser una lista de trazos.");
        for (int i = 0; i < lista.Count; i++)
            res.Add(Numeros(lista[i], $"{clave}[{i}]", 2, "x, y")
                    ?? throw new FormatException($"«{clave}[{i}]» no puede ser null."));
        return res;
    }

    private static MallaEntorno Malla(Dictionary<string, object> d, string clave)
    {
        var v = Valor(d, clave);
        if (v == null) return null;
        if (v is not Dictionary<string, object> o)
            throw new FormatException($"«{clave}» debe ser un objeto con «v» y «f».");
        return MallaDe(o, clave);
    }

    private static MallaEntorno MallaDe(Dictionary<string, object> o, string nombre)
    {
        var v = Numeros(o, "v", 3, "x, y, z", nombre) ?? Array.Empty<double>();
        var f = Numeros(o, "f", 3, "a, b, c", nombre) ?? Array.Empty<double>();
        int vertices = v.Length / 3;
        var caras = new int[f.Length];
        for (int i = 0; i < f.Length; i++)
        {
            double x = f[i];
            if (x < 0 || x >= vertices || x != Math.Floor(x))
                throw new FormatException($"«{nombre}.f» señala el vértice {x.ToString(CultureInfo.InvariantCulture)} y «{nombre}.v» tiene {vertices} (se cuentan desde 0).");
            caras[i] = (int)x;
        }
        return new MallaEntorno { Nombre = Json.Txt(o, "nombre"), V = v, F = caras };
    }

    // El id del nivel, en número o en texto; null si no vino.
    private static long? Nivel(Dictionary<string, object> d)
    {
        var v = Valor(d, "nivel");
        if (v is double n && n == Math.Floor(n) && Math.Abs(n) < 9e15) return (long)n;
        if (v is string s)
        {
            if (s.Trim() == "") return null;
            if (long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) return id;
        }
        if (v == null) return null;
        throw new FormatException("«nivel» debe ser el id de un nivel.");
    }
}
