using Newtonsoft.Json;

namespace PriroNix;

/// <summary>
/// Un JSON ya armado (p. ej. Puente.InfoProyecto) que <see cref="Json.Objeto"/> escribe tal cual,
/// sin volverlo a envolver entre comillas.
/// </summary>
[JsonConverter(typeof(Escritor))]
internal sealed class JsonCrudo
{
    public string Texto { get; }

    public JsonCrudo(string json) => Texto = json;

    private sealed class Escritor : JsonConverter
    {
        public override bool CanRead => false;
        public override bool CanConvert(System.Type tipo) => tipo == typeof(JsonCrudo);

        public override void WriteJson(JsonWriter escritor, object valor, JsonSerializer serializador)
        {
            var texto = ((JsonCrudo)valor).Texto;
            // Blank text becomes null, because writing it raw would leave the property without a
            // value. Any other Texto must be one complete JSON value, and it is not checked.
            if (string.IsNullOrWhiteSpace(texto)) escritor.WriteNull();
            else escritor.WriteRawValue(texto);
        }

        public override object ReadJson(JsonReader lector, System.Type tipo, object existente, JsonSerializer serializador)
            => throw new System.NotSupportedException();
    }
}
