// Parte del sustituto de la API de Revit: transacciones con deshacer de verdad y el tratamiento de avisos.
namespace Autodesk.Revit.DB;

/// <summary>
/// Una transacción: entre Start y Commit se apunta cómo deshacer cada cambio; RollBack lo
/// deshace en orden inverso (y Dispose de una empezada y sin terminar, también).
/// </summary>
public class Transaction : IDisposable
{
    readonly Document _doc;
    readonly List<Action> _deshacer = new();
    string _nombre;
    TransactionStatus _estado = TransactionStatus.Uninitialized;
    FailureHandlingOptions _opciones = new();

    public Transaction(Document doc) : this(doc, null) { }
    public Transaction(Document doc, string nombre)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _nombre = nombre;
    }

    public TransactionStatus GetStatus() => _estado;
    public bool HasStarted() => _estado != TransactionStatus.Uninitialized;
    public bool HasEnded() => _estado == TransactionStatus.Committed || _estado == TransactionStatus.RolledBack;
    public FailureHandlingOptions GetFailureHandlingOptions() => _opciones;
    public void SetFailureHandlingOptions(FailureHandlingOptions opciones) => _opciones = opciones;

    public TransactionStatus Start(string nombre)
    {
        _nombre = nombre;
        return Start();
    }

    public TransactionStatus Start()
    {
        if (_estado != TransactionStatus.Uninitialized) throw new InvalidOperationException("La transacción ya se empezó.");
        if (string.IsNullOrEmpty(_nombre)) throw new InvalidOperationException("La transacción necesita un nombre.");
        if (_doc.Abierta != null) throw new InvalidOperationException("Ya hay una transacción abierta en el documento.");
        _doc.Abierta = this;
        return _estado = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        // Commit here never calls the failures preprocessor set through SetFailureHandlingOptions,
        // and it posts no failures; Revit runs that preprocessor during commit when failures were
        // posted.
        Exigir();
        _deshacer.Clear();
        _doc.Abierta = null;
        return _estado = TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        Exigir();
        _doc.Abierta = null;
        _doc.SinTransaccion = true;   // deshacer no es modificar: no pide transacción
        try
        {
            for (int i = _deshacer.Count - 1; i >= 0; i--) _deshacer[i]();
        }
        finally { _doc.SinTransaccion = false; _deshacer.Clear(); }
        return _estado = TransactionStatus.RolledBack;
    }

    public void Dispose()
    {
        if (_estado == TransactionStatus.Started) RollBack();
    }

    internal void Apuntar(Action deshacer) => _deshacer.Add(deshacer);

    void Exigir()
    {
        if (_estado != TransactionStatus.Started) throw new InvalidOperationException("La transacción no está empezada.");
    }
}

public class FailureHandlingOptions
{
    internal IFailuresPreprocessor Preprocesador;
    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocesador = p; return this; }
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public class FailuresAccessor
{
    readonly List<FailureMessage> _mensajes;
    internal FailuresAccessor(IEnumerable<FailureMessage> mensajes) { _mensajes = mensajes.ToList(); }
    public IList<FailureMessage> GetFailureMessages() => _mensajes.ToList();
    /// <summary>
    /// This stub clears every message, errors included; Revit's DeleteAllWarnings removes only the
    /// messages of warning severity.
    /// </summary>
    public void DeleteAllWarnings() => _mensajes.Clear();
    public void DeleteWarning(FailureMessage mensaje) => _mensajes.Remove(mensaje);
}

public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
