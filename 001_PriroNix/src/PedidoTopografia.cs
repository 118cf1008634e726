namespace PriroNix;

/// <summary>
/// Un terreno de EcosMapper tal como lo construye <see cref="CreadorTopografia"/>. Todo en metros,
/// en las coordenadas del editor (X este, Y norte, Z arriba). Lo arma <see cref="LectorTopografia"/>
/// con el mensaje «crear-topografia»; las listas nunca son null.
/// </summary>
internal sealed class PedidoTopografia
{
    /// <summary>El id que puso la página; vuelve tal cual en la respuesta.</summary>
    public object Id { get; set; }
    public string Nombre { get; set; } = "";

    /// <summary>Puntos del terreno, seguidos: x, y, z, x, y, z…</summary>
    public double[] Puntos { get; set; } = System.Array.Empty<double>();
    /// <summary>Borde del sólido (x, y…), o null.</summary>
    public double[] Borde { get; set; }
    /// <summary>Límite del terreno que se dibuja en rojo (x, y…), o null.</summary>
    public double[] Limite { get; set; }

    public List<CurvaNivel> Curvas { get; set; } = new();
    /// <summary>Ejes de las vías y flechas de sentido, cada una x, y…</summary>
    public List<double[]> Vias { get; set; } = new();
    public List<double[]> Flechas { get; set; } = new();
    /// <summary>Nombres de calles y equipamientos.</summary>
    public List<Rotulo> Rotulos { get; set; } = new();

    // Formas del entorno (DirectShape); null la que no vino.
    public List<MallaEntorno> Masas { get; set; } = new();
    public MallaEntorno ViasSup { get; set; }
    public MallaEntorno Verdes { get; set; }
    public MallaEntorno Veredas { get; set; }
    public MallaEntorno Arboles { get; set; }
    public MallaEntorno Troncos { get; set; }
    public MallaEntorno Agua { get; set; }

    /// <summary>Id del nivel elegido en la página (el de InfoTopografia), o null: el más cercano a cota cero.</summary>
    public long? Nivel { get; set; }
    /// <summary>Nombre del tipo de sólido topográfico; si no existe, el primero del proyecto.</summary>
    public string TipoToposolid { get; set; } = "";

    // Coordenadas compartidas UTM del bloque.
    public bool Compartidas { get; set; }
    public bool ForzarCompartidas { get; set; }
    public double Este { get; set; }
    public double Norte { get; set; }
    public double CotaBase { get; set; }
    public string Zona { get; set; } = "";
}

/// <summary>Una curva de nivel: sus puntos (x, y…) a la cota Z.</summary>
internal sealed class CurvaNivel
{
    public double[] P { get; set; } = System.Array.Empty<double>();
    public double Z { get; set; }
    public bool Cerrada { get; set; }
    /// <summary>Curva mayor (trazo grueso) o menor.</summary>
    public bool Mayor { get; set; }
}

/// <summary>Un texto en la planta: en (X, Y), girado Angulo radianes.</summary>
internal sealed class Rotulo
{
    public double X { get; set; }
    public double Y { get; set; }
    public string Texto { get; set; } = "";
    public double Angulo { get; set; }
}

/// <summary>Una malla triangulada del entorno: vértices V (x, y, z…) y caras F (tres índices de vértice cada una).</summary>
internal sealed class MallaEntorno
{
    public string Nombre { get; set; } = "";
    public double[] V { get; set; } = System.Array.Empty<double>();
    public int[] F { get; set; } = System.Array.Empty<int>();
}
