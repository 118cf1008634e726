// Parte del sustituto de la API de Revit: la apariencia de los materiales (assets de render y su
// edición), el color de sombreado y la pintura de caras.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance = 4 }

    /// <summary>Una propiedad de un asset; puede tener conectado otro asset (un mapa de bits, un relieve).</summary>
    public class AssetProperty
    {
        Asset _conectado;
        internal AssetProperty(string nombre) { Name = nombre; }

        public string Name { get; }
        public int NumberOfConnectedProperties => _conectado == null ? 0 : 1;
        public Asset GetSingleConnectedAsset() => _conectado;

        /// <summary>Conecta un asset nuevo del esquema dado: "UnifiedBitmapSchema" o "BumpMapSchema".</summary>
        public void AddConnectedAsset(string schemaId)
        {
            if (_conectado != null) throw new InvalidOperationException("La propiedad ya tiene un asset conectado.");
            // The connected asset gets only its bitmap path (plus the bump type for BumpMapSchema)
            // and two real-world scales of 1, whereas Revit's bitmap and bump assets carry many
            // more properties, such as offsets and rotation.
            var escala = new[] { new AssetPropertyDistance("texture_RealWorldScaleX", 1), new AssetPropertyDistance("texture_RealWorldScaleY", 1) };
            _conectado = schemaId switch
            {
                "UnifiedBitmapSchema" => new Asset(schemaId, new AssetProperty[] { new AssetPropertyString("unifiedbitmap_Bitmap", "") }.Concat(escala)),
                "BumpMapSchema" => new Asset(schemaId, new AssetProperty[] { new AssetPropertyString("bumpmap_Bitmap", ""), new AssetPropertyInteger("bumpmap_Type", 0) }.Concat(escala)),
                _ => throw new ArgumentException("Esquema de asset desconocido: " + schemaId),
            };
        }

        /// <summary>Copia honda, para editar sin tocar el original.</summary>
        internal virtual AssetProperty Copia() => CopiarConexion(new AssetProperty(Name));

        internal AssetProperty CopiarConexion(AssetProperty copia)
        {
            copia._conectado = (Asset)_conectado?.Copia();
            return copia;
        }
    }

    public class AssetProperties : AssetProperty
    {
        internal readonly List<AssetProperty> Propiedades;
        internal AssetProperties(string nombre, IEnumerable<AssetProperty> propiedades) : base(nombre) { Propiedades = propiedades.ToList(); }
        public int Size => Propiedades.Count;
        public AssetProperty FindByName(string name) => Propiedades.FirstOrDefault(p => p.Name == name);
    }

    public class Asset : AssetProperties
    {
        internal Asset(string nombre, IEnumerable<AssetProperty> propiedades) : base(nombre, propiedades) { }
        internal override AssetProperty Copia() => CopiarConexion(new Asset(Name, Propiedades.Select(p => p.Copia())));
    }

    public class AssetPropertyString : AssetProperty
    {
        internal AssetPropertyString(string nombre, string valor) : base(nombre) { Value = valor; }
        public string Value { get; set; }
        public bool IsValidValue(string value) => value != null;
        internal override AssetProperty Copia() => CopiarConexion(new AssetPropertyString(Name, Value));
    }

    public class AssetPropertyInteger : AssetProperty
    {
        internal AssetPropertyInteger(string nombre, int valor) : base(nombre) { Value = valor; }
        public int Value { get; set; }
        internal override AssetProperty Copia() => CopiarConexion(new AssetPropertyInteger(Name, Value));
    }

    public class AssetPropertyDouble : AssetProperty
    {
        internal AssetPropertyDouble(string nombre, double valor) : base(nombre) { Value = valor; }
        public double Value { get; set; }
        internal override AssetProperty Copia() => CopiarConexion(new AssetPropertyDouble(Name, Value));
    }

    /// <summary>Una distancia en pies; no admite negativas.</summary>
    public class AssetPropertyDistance : AssetProperty
    {
        internal AssetPropertyDistance(string nombre, double valor) : base(nombre) { Value = valor; }
        public double Value { get; set; }
        public bool IsValidValue(double value) => value >= 0;
        internal override AssetProperty Copia() => CopiarConexion(new AssetPropertyDistance(Name, Value));
    }

    /// <summary>Edita la apariencia de un elemento: Start da una copia editable y Commit la guarda en él.</summary>
    public class AppearanceAssetEditScope : IDisposable
    {
        readonly Document _doc;
        AppearanceAssetElement _elemento;
        Asset _editable;

        public AppearanceAssetEditScope(Document document) { _doc = document ?? throw new ArgumentNullException(nameof(document)); }

        public Asset Start(ElementId elementId)
        {
            if (_elemento != null) throw new InvalidOperationException("La edición ya está empezada.");
            _elemento = _doc.GetElement(elementId) as AppearanceAssetElement ?? throw new ArgumentException("El elemento no es una apariencia.");
            return _editable = (Asset)_elemento.Asset.Copia();
        }

        /// <summary>
        /// updateAssetToLatestVersion is ignored in this stub, whereas Revit uses it to upgrade the
        /// edited asset to the latest schema version on commit.
        /// </summary>
        public void Commit(bool updateAssetToLatestVersion)
        {
            if (_elemento == null) throw new InvalidOperationException("La edición no está empezada.");
            _elemento.Poner(_editable);
            _elemento = null;
        }

        public void Dispose() => _elemento = null;
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Una apariencia (asset de render) guardada en el proyecto.</summary>
    public class AppearanceAssetElement : Element
    {
        internal Asset Asset;
        AppearanceAssetElement(string nombre, Asset asset) { Name = nombre; Asset = asset; }

        public static AppearanceAssetElement Create(Document document, string name, Asset asset) =>
            document.Agregar(new AppearanceAssetElement(name, (Asset)asset.Copia()));

        public Asset GetRenderingAsset() => (Asset)Asset.Copia();
        public AppearanceAssetElement Duplicate(string name) => Create(Document, name, Asset);

        internal void Poner(Asset asset)
        {
            var antes = Asset;
            Registrar(() => Asset = antes);
            Asset = asset;
        }

        internal override bool CompiteEnNombre(Element otro) => otro is AppearanceAssetElement;
        internal override IEnumerable<ElementId> Dependencias() => Enumerable.Empty<ElementId>();
    }

    public partial class Material
    {
        Color _color = new Color(127, 127, 127);
        int _transparencia;
        bool _usarApariencia;
        ElementId _apariencia = ElementId.InvalidElementId;

        public Color Color { get => _color; set => Cambiar(ref _color, value ?? throw new ArgumentNullException(nameof(value)), v => _color = v); }

        /// <summary>De 0 a 100.</summary>
        public int Transparency
        {
            get => _transparencia;
            set => Cambiar(ref _transparencia, value is >= 0 and <= 100 ? value : throw new ArgumentOutOfRangeException(nameof(value)), v => _transparencia = v);
        }

        public bool UseRenderAppearanceForShading { get => _usarApariencia; set => Cambiar(ref _usarApariencia, value, v => _usarApariencia = v); }

        public ElementId AppearanceAssetId
        {
            get => _apariencia;
            set => Cambiar(ref _apariencia, value == ElementId.InvalidElementId || Document?.GetElement(value) is AppearanceAssetElement
                ? value : throw new ArgumentException("No es una apariencia del documento."), v => _apariencia = v);
        }

        void Cambiar<T>(ref T campo, T valor, Action<T> poner)
        {
            var antes = campo;
            Registrar(() => poner(antes));
            campo = valor;
        }
    }

    public partial class Document
    {
        /// <summary>Las caras pintadas: (elemento, cara) → material.</summary>
        internal readonly Dictionary<(ElementId, Face), ElementId> Pintadas = new();

        /// <summary>Pinta una cara de un elemento con un material.</summary>
        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            if (GetElement(elementId) == null || face?.Reference?.ElementId != elementId)
                throw new ArgumentException("La cara no es de ese elemento.");
            if (GetElement(materialId) is not Material) throw new ArgumentException("materialId no es un material.");
            var clave = (elementId, face);
            bool habia = Pintadas.TryGetValue(clave, out var antes);
            Cambio(() => { if (habia) Pintadas[clave] = antes; else Pintadas.Remove(clave); });
            Pintadas[clave] = materialId;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>La biblioteca de apariencias de Revit: «Genérico» y la física «Opaco».</summary>
        public IList<Asset> GetAssets(AssetType assetType) => new List<Asset>
        {
            new Asset("Genérico", new AssetProperty[] { new("generic_diffuse"), new("generic_bump_map"), new AssetPropertyDouble("generic_bump_amount", 0.3) }),
            new Asset("Opaco", new AssetProperty[] { new("opaque_albedo"), new("surface_roughness"), new("surface_normal") }),
        };
    }
}
